/*
 * Fills in defaults on a deployment file in place: each missing settings section gets a new empty
 * object, and a server entry without an Id takes its Url as the Id. With forDisplay set, the
 * database and server passwords are cleared on the same object.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public static class XmlDeploymentFileExtensions
    {
        public static void ToComputedSettings(this JsonDeploymentFile file, bool forDisplay = false)
        {
            // A null file is left as is, with no error.
            if (file == null)
                return;

            file.Licensing ??= new LicensingSettings();
            file.Database ??= new DatabaseSettings();
            file.AutomaticVersionCheck ??= new AutomaticVersionCheckSettings();
            file.General ??= new GeneralSettingses();
            file.Screenshots ??= new ScreenshotsSettingses();
            file.PrivacyAndNotifications ??= new PrivacyAndNotificationsSettings();
            file.Tracking ??= new TrackingSettings();
            if (file.Server != null)
                file.Server.Id ??= file.Server.Url;

            if (forDisplay)
            {
                file.Database.Password = null;
                if (file.Server != null)
                    file.Server.Password = null;
            }
        }
    }
}
