/*
 * Contract for building the full-size and thumbnail URLs of a capture file from its timeline key
 * and environment id.
 */
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public interface IScreenshotUrlProvider
{
    string FullSizeUrl(string timelineKey, string environmentId, CaptureFile file);

    string ThumbnailUrl(string timelineKey, string environmentId, CaptureFile file);
}
