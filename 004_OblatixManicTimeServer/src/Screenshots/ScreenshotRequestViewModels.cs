/*
 * Request bodies for thumbnail calls: one names a timeline and several images to ensure, the other
 * a timeline and one image to delete.
 */
namespace Oblatix.ManicTime.Server.Screenshots
{
    public class EnsureThumbnailViewModel
    {
        public string TimelineKey { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a body with no images gives an empty array rather than
        /// null.
        /// </summary>
        public string[] Images { get; set; } = System.Array.Empty<string>();
    }

    public class DeleteThumbnailViewModel
    {
        public string TimelineKey { get; set; }
        public string Image { get; set; }
    }
}
