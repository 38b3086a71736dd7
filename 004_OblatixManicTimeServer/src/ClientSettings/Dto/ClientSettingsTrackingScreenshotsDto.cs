/*
 * Wraps the tracking screenshot settings in a Settings object.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTrackingScreenshotsDto
    {
        public ClientSettingsTrackingScreenshotsSettingsDto Settings { get; set; }
    }
}
