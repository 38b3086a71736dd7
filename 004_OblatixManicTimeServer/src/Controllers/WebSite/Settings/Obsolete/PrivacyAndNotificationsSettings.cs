/*
 * Legacy section; a missing ShowTrayIcon counts as true, so only an explicit false hides the icon.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class PrivacyAndNotificationsSettings
    {
        public bool? ShowTrayIcon { get; set; }

        public bool? ComingFromAwayNotification { get; set; }
    }
}
