/*
 * Silent-mode rule GetUpdatedProduct switches on to choose install or update.
 */
namespace InstInterface
{
    public enum SilentInstallationType
    {
        Default,
        InstallStandAlone,
        UpdateOldest,
        UpdateByVersion,
    }
}
