namespace Oblatix.ManicTime.Server.Screenshots
{
    /// <summary>The thumbnails to make: the captures' names (or addresses).</summary>
    public class EnsureThumbnailViewModel
    {
        public string TimelineKey { get; set; }
        public string[] Images { get; set; } = System.Array.Empty<string>();
    }

    /// <summary>The capture to delete: its name or address.</summary>
    public class DeleteThumbnailViewModel
    {
        public string TimelineKey { get; set; }
        public string Image { get; set; }
    }
}
