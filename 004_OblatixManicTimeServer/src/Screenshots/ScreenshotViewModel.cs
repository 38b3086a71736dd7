/*
 * Carries one screenshot for display: its timeline key, full-size and thumbnail paths, the time it
 * was taken, optional neighbouring screenshot times, and its pixel size.
 */
namespace Oblatix.ManicTime.Server.Screenshots
{
    public class ScreenshotViewModel
    {
        public string TimelineKey { get; set; } = null!;
        public string FullSize { get; set; } = null !;
        public string Thumbnail { get; set; } = null !;
        public long ScreenshotAt { get; set; }
        /// <summary>
        /// Nullable, so a screenshot can have no next or previous time to report.
        /// </summary>
        public long? NextScreenshotAt { get; set; }
        public long? PreviousScreenshotAt { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
