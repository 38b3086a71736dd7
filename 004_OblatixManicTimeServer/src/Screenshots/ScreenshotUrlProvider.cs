/*
 * Builds relative web paths for a capture file's full-size image and its thumbnail. Both paths
 * join the timeline key, the file's user id, the environment id and the formatted
 * capture-directory date. They differ only in the last segment: the capture file name or the
 * thumbnail file name, each followed by the file extension.
 */
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotUrlProvider : IScreenshotUrlProvider
{
    public string FullSizeUrl(string timelineKey, string environmentId, CaptureFile? file)
    {
        return $"ui-api/analytics/timelines/screenshot/{timelineKey}" +
               $"/{file.Key.UserId}" +
               "/" + environmentId +
               "/" + CaptureDirectoryHelper.GetFormattedDate(file.CaptureDirectory) +
               "/" + file.CaptureFileName + file.FileExtension;
    }

    public string ThumbnailUrl(string timelineKey, string environmentId, CaptureFile? file)
    {
        return $"ui-api/analytics/timelines/screenshot/{timelineKey}" +
               $"/{file.Key.UserId}" +
               "/" + environmentId +
               "/" + CaptureDirectoryHelper.GetFormattedDate(file.CaptureDirectory) +
               "/" + file.ThumbnailFileName + file.FileExtension;
    }
}
