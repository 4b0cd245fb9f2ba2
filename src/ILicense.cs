/*
 * Interfaces and enums shared by the installer's product instructions live here.
 */
namespace InstInterface
{
	public interface ILicense
	{
		string Name { get; set; }
		ProductDescription Product { get; set; }
		byte[] Content { get; set; }
	}
}
