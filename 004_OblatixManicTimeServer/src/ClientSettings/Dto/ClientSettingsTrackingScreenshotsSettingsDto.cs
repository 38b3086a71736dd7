/*
 * Screenshot capture options for tracking: capture mode, image format, quality, resolution scale,
 * interval, tooltip and app-change flags, and process allow and block lists. All of them are
 * optional.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTrackingScreenshotsSettingsDto
    {
        public ClientSettingsScreenCaptureMode? CaptureMode { get; set; }
        public ClientSettingsScreenshotsImageFormat? Format { get; set; }
        public int? Quality { get; set; }
        public int? ResolutionScale { get; set; }
        public int? Interval { get; set; }
        public bool? DoNotObserveApplicationChange { get; set; }
        public bool? TooltipDisplay { get; set; }
        public string[] ProcessWhitelist { get; set; }
        public string[] ProcessBlacklist { get; set; }
    }
}
