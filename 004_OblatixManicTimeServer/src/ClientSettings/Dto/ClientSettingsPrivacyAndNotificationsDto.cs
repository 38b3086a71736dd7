/*
 * Client privacy and notification settings: the tray icon, away notifications and what happens on
 * close. Each one is nullable, so any may be left unset.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsPrivacyAndNotificationsDto
    {
        public bool? ShowTrayIcon { get; set; }
        public bool? ComingFromAwayNotification { get; set; }
        public bool? ShowAwayViewIfStopwatchIsRunning { get; set; }
        public TrackOnClose? TrackOnClose { get; set; }
        public LockOnClose? LockOnClose { get; set; }
    }
}
