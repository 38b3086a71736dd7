using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The web application's addresses of a capture and of its thumbnail.</summary>
public interface IScreenshotUrlProvider
{
    string FullSizeUrl(string timelineKey, string environmentId, CaptureFile file);

    string ThumbnailUrl(string timelineKey, string environmentId, CaptureFile file);
}
