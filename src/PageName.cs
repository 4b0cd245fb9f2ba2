/*
 * Installer wizard pages and outcomes; GetUpdatedProduct returns LoginPage, InstallPathPage or
 * Empty.
 */
namespace InstInterface
{
	public enum PageName
	{
		WelcomePage,
		SoftwareInspectionPage,
		RegistrationPage,
		InstallPathPage,
		LoginPage,
		LicensePage,
		UninstallOptions,
		InstallationPage,
		ProductsPage,
		ErrorPage,
		SuccessPage,
		Exit,
		Empty,
		ExternalAssemblies
	}
}
