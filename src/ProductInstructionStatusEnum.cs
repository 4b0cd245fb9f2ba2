/*
 * Operation an instruction performs; GetUpdatedProduct starts from Unknown.
 */
namespace InstInterface
{
	public enum ProductInstructionStatusEnum
	{
		Reinstall,
		Install,
		Update,
		Uninstall,
		Unknown
	}
}
