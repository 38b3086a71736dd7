namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public static class XmlDeploymentFileExtensions
    {
        /// <summary>
        /// Fills the parts that a stored file lacks, so that it converts to ManicTimeSettings.xml;
        /// <paramref name="forDisplay"/> removes the passwords that the web page never shows.
        /// </summary>
        public static void ToComputedSettings(this JsonDeploymentFile file, bool forDisplay = false)
        {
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
