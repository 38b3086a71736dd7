/*
 * Gives both deployment file shapes one EnsureMigrated entry point. The DTO overload works only on
 * its server entry; the JSON overload hands off to ToComputedSettings.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup
{
    public static class DeploymentFileHelper
    {
        public static void EnsureMigrated(this DeploymentFileDto file, bool forDisplay = false)
        {
            // With no file or no server entry there is nothing to fill or clear.
            if (file?.Server == null)
                return;

            file.Server.Id ??= file.Server.Url;
            if (forDisplay)
            {
                // For display, the password and both tokens are cleared on the object itself.
                file.Server.Password = null;
                file.Server.AccessToken = null;
                file.Server.RefreshToken = null;
            }
        }

        public static void EnsureMigrated(this JsonDeploymentFile file, bool forDisplay = false)
        {
            file.ToComputedSettings(forDisplay);
        }
    }
}
