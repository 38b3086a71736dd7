/*
 * Legacy section; the nullable screenshots flag passes unchanged into user settings.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class ScreenshotsSettingses
    {
        public bool? EnableScreenshots { get; set; }
    }
}
