/*
 * Edition of a product: free, demo or full.
 */
namespace InstInterface
{
	public enum ProductTypeEnum
	{
		Free,
		Demo,
		Full
	}
}
