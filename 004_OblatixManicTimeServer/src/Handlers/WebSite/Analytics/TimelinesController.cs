/*
 * An ASP.NET Core controller under ui-api/analytics/timelines that backs the analytics pages. It
 * lists users' timelines, builds one day of activities and groups for a timeline, and serves
 * screenshot files, URLs, thumbnails and deletion. Day windows start at the configured day-start
 * shift and last 24 hours. Activities come from the stored activity report, or from an external
 * reader looked up by the timeline's source name. Each screenshot endpoint first checks that
 * screenshots are enabled, then resolves the timeline and the screenshots document for its owner
 * and environment, and works on capture files through that document's storage id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Image;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Screenshots.SkiaSharp;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

/// <summary>
/// All actions require an authenticated caller, and all dependencies come from the constructor; the
/// controller keeps no per-request state in fields.
/// </summary>
[Route("ui-api/analytics/timelines")]
public class TimelinesController : Controller
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly IActivityReader _activityReader;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ErrorHelper _errorHelper;
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly IScreenshotUrlProvider _screenshotUrlProvider;
    private readonly ReportService _reportService;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ScreenshotStorageService _screenshotStorageService;

    private TimelineSourceRegistry _timelineSourceRegistry;

    public TimelinesController(GlobalAppSettings globalAppSettings, ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper, 
        IActivityReader activityReader, IActivityReportDatabase activityReportDatabase, TimelinesViewHelper timelinesViewHelper, 
        ErrorHelper errorHelper, ScreenshotCaptureFileService screenshotCaptureFileService, TimelineHandlerHelper timelineHandlerHelper, 
        IScreenshotUrlProvider screenshotUrlProvider, ReportService reportService, ScreenshotsDatabase screenshotsDatabase,
        ScreenshotStorageService screenshotStorageService, TimelineSourceRegistry timelineSourceRegistry)
    {
        _globalAppSettings = globalAppSettings;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineService = timelineService;
        _activityReader = activityReader;
        _activityReportDatabase = activityReportDatabase;
        _timelinesViewHelper = timelinesViewHelper;
        _errorHelper = errorHelper;
        _screenshotCaptureFileService = screenshotCaptureFileService;
        _timelineHandlerHelper = timelineHandlerHelper;
        _screenshotUrlProvider = screenshotUrlProvider;
        _reportService = reportService;
        _screenshotsDatabase = screenshotsDatabase;
        _screenshotStorageService = screenshotStorageService;
        _timelineSourceRegistry = timelineSourceRegistry;
    }

    [Authorize]
    [HttpGet, Route("getTimelines")]
    public async Task<TimelinesResult> GetTimelines(string[] timelineTypes, int? teamId, string[] userIds,
        CancellationToken cancellationToken)
    {
        // Users come from the view helper, filtered by the requested timeline types, team and user
        // ids, with false passed as the fourth argument.
        var result = new TimelinesResult
        {
            Users = (
                await _timelinesViewHelper.GetUserEnvironmentsAsync(timelineTypes, teamId, userIds, false, cancellationToken)
                    .ConfigureAwait(false)
            )
        };

        // This returns the same day-start shift from the current settings snapshot that
        // GetActivities and GetScreenshotUrlsForDay add to the requested date.
        result.ShiftDayStart = _globalAppSettings.GetSnapshot().GetDayStartShift();
        return result;
    }

    [Authorize]
    [HttpGet, Route("getActivities")]
    public async Task<TimelineDetailsViewModel> GetActivities(string timelineKey, string date, string lastChange, int timezoneOffsetInSeconds, CancellationToken cancellationToken)
    {
        try
        {
            // The window is one day long and starts at the shift: with a shift of 4, it runs from
            // 04:00 on the requested date to 04:00 on the next date.
            var analyticsDate = date.ToDate();
            var fromTime = analyticsDate.StartDateTime().AddHours(_globalAppSettings.GetSnapshot().GetDayStartShift());
            var toTime = fromTime.AddDays(1);
            // Only the external-source branch uses the offset; the local report reader receives
            // just the window.
            var timezoneOffset = TimeSpan.FromSeconds(timezoneOffsetInSeconds);
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
            if (timeline == null)
            {
                // The catch below logs this exception and rethrows it.
                throw new NotFoundException("Timeline does not exist: " + timelineKey);
            }

            // The flag is set only for timelines whose schema type name matches the tag schema,
            // and it is passed to each activity view model.
            var isTagTimeline = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name;

            // Timelines without an environment id get a null environment, which still goes into
            // GetDeviceDisplayName for the access check.
            var timelineEnvironment = timeline.EnvironmentId == null
                ? null
                : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

            // Access is checked before any activity data is read, so a caller without read access
            // only gets the SecurityException.
            var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), TimelineAccessType.Read, cancellationToken);
            if (!hasAccess)
            {
                throw new SecurityException("Not allowed.");
            }

            TimelineDetailsActivityViewModel[] activities;
            TimelineDetailsGroupViewModel[] groups;
            // A timeline without a source is read from the local activity report database.
            if (timeline.Source == null)
            {
                // With no lastChange, the stored report is read directly. Otherwise lastChange is
                // parsed as a RandomSequence, and the report service waits for the "Activity"
                // report with a five-second timeout.
                var report = string.IsNullOrWhiteSpace(lastChange)
                    ? await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken)
                    : await _reportService.WaitForReportAsync("Activity", timeline.PublishKey, RandomSequence.Parse(lastChange), TimeSpan.FromSeconds(5), cancellationToken);

                // A missing report gives an empty result, so the model ends up with no activities
                // and no groups.
                var result = report == null
                    ? new ActivityReaderResult()
                    : await _activityReader.GetActivitiesAsync(timeline, fromTime, toTime, false, cancellationToken);

                // IsActive != false counts both true and null as active. The cast to a nullable
                // type makes Min and Max return null on an empty set instead of throwing.
                var firstActive = result.Activities.Values.Where(a => a.IsActive != false).Min(a => (DateTimeOffset?)a.StartTime);
                var lastActive = result.Activities.Values.Where(a => a.IsActive != false).Max(a => (DateTimeOffset?)a.EndTime);
                // This keeps every active activity, plus any inactive one that overlaps the span
                // from the first active start to the last active end. Inactive stretches before or
                // after all activity are dropped, and when nothing is active every inactive one is
                // dropped. Times are clamped to the window: with the window starting at 04:00, an
                // activity from 03:00 to 05:00 becomes 04:00 to 05:00.
                activities = result.Activities.Values.Where(a => a.IsActive != false || (a.EndTime > firstActive && a.StartTime < lastActive)).Select(a => new TimelineDetailsActivityViewModel(a, (a.StartTime.DateTime < fromTime) ? fromTime : a.StartTime.DateTime, (a.EndTime.DateTime > toTime) ? toTime : a.EndTime.DateTime, isTagTimeline)).OrderBy(a => a.StartTime).ToArray();
                groups = CreateGroups(result);
            }
            else
            {
                // The reader is looked up by the timeline's source name. When none is registered,
                // the error is logged and the action returns null instead of throwing.
                var externalSource = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
                if (externalSource == null)
                {
                    ApplicationLog.WriteError("ExternalActivitySource does not exists for timeline source " + timeline.Source.Name);
                    return null;
                }

                // External readers also receive the client's timezone offset.
                var externalResult = await externalSource.GetActivitiesAsync(timeline, fromTime, toTime, timezoneOffset, cancellationToken).ConfigureAwait(false);
                // External activities get the same clamping but no IsActive filtering or sorting,
                // and they are never marked as tag activities.
                activities = externalResult.Activities.Values.Select(a => new TimelineDetailsActivityViewModel(a, (a.StartTime.DateTime < fromTime) ? fromTime : a.StartTime.DateTime, (a.EndTime.DateTime > toTime) ? toTime : a.EndTime.DateTime, false)).ToArray();
                // The external color is prefixed with "#" to form the CSS color.
                groups = externalResult.Groups.Values.Select(a => new TimelineDetailsGroupViewModel()
                {
                    GroupId = a.GroupId,
                    DisplayName = a.Name,
                    Color = "#" + a.Color
                })
                .ToArray();
            }
            
            var model = new TimelineDetailsViewModel
            {
                TimelineKey = timeline.TimelineKey,
                TimelineTypeName = timeline.Schema.Type.Name,
                TimelineTypeDisplayName = TimelinesViewHelper.GetTimelineTypeName(timeline),
                Activities = activities,
                Groups = groups
            };

            // Row assignment runs only when at least one activity exists.
            if (model.Activities.Any())
            {
                TimelinesViewHelper.AssignActivityRows(model.Activities);
            }

            return model;
        }
        catch (Exception exception) when (!exception.IsCancelledBy(cancellationToken))
        {
            var message = await _errorHelper.CreateTimelineErrorMessageAsync(exception, timelineKey, cancellationToken);
            ApplicationLog.WriteError(message);

            throw;
        }
    }

    [Authorize]
    [HttpGet, Route("screenshot/{timelineKey}/{userId}/{environmentId}/{date}/{fileName}")]
    public async Task<IActionResult> GetScreenshot(string timelineKey, string userId, string environmentId, string date, string filename, CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            // When screenshots are disabled, every screenshot endpoint answers 400 with this text
            // before touching storage.
            return StatusCode(400, "Screenshots disabled.");
        }

        // Here the document is found straight from the route's user and environment ids, before
        // the timeline is resolved.
        var document = await _screenshotsDatabase.GetAsync(userId, environmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(404);
        }

        var timeline = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, false, cancellationToken);
        // The route's environment and user must belong to the resolved timeline; otherwise the
        // result is 400. This stops a readable timeline key from being paired with another user's
        // screenshot storage.
        if (!timeline.TimelineEnvironment.Environment.EnvironmentId.Equals(document.EnvironmentId) ||
            !timeline.Owner.UserId.ToString().Equals(userId))
        {
            return new StatusCodeResult(400);
        }

        // int.Parse and DateTime.Parse throw on malformed route values. The date is parsed with
        // the invariant culture.
        var captureFilePath= await _screenshotCaptureFileService.GetScreenshotAsync(int.Parse(userId), document.StorageId, DateTime.Parse(date, CultureInfo.InvariantCulture), filename, cancellationToken);
        if (captureFilePath == null)
        {
            return new StatusCodeResult(404);
        }
            
        // The extension without its dot becomes the image subtype: "shot.jpg" is served as
        // "image/jpg". A path with no extension yields just "image/".
        string contentType = Path.GetExtension(captureFilePath.Path);
        if (!String.IsNullOrEmpty(contentType))
        {
            contentType = contentType.Remove(0, 1);
        }
        var stream = await _screenshotCaptureFileService.OpenDownloadScreenshotStreamAsync(captureFilePath.Path, cancellationToken);
        return File(stream, "image/" + contentType);
    }

    [Authorize]
    [HttpGet, Route("getScreenshotUrlsForDay")]
    public async Task<IActionResult> GetScreenshotUrlsForDay(string timelineKey, string date, CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            return StatusCode(400, "Screenshots disabled.");
        }

        // Read access is requested. The owner of the timeline decides whose screenshot storage is
        // searched.
        var timeline = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, false, cancellationToken);
        var userId = timeline.Owner.UserId;

        var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(404);
        }

        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var shiftDayStart = settingsSnapshot.GetDayStartShiftAsTimeSpan();
        // The screenshots range has the same shifted window as GetActivities: the parsed date plus
        // the day-start shift, up to one day later.
        var fromDateTime = DateTime.Parse(date, CultureInfo.InvariantCulture).Add(shiftDayStart);
        // Files come back ordered by key, ascending, so the list is chronological as the keys
        // order it.
        var files = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(userId, document.StorageId, fromDateTime, fromDateTime.AddDays(1), CaptureFileOrder.KeyAscending, cancellationToken);
        // Each file becomes full-size and thumbnail URLs plus a capture time, converted from the
        // key's local time into the JSON date form.
        var screenshotViewModels = files.Select(a => new ScreenshotViewModel
        {   
            TimelineKey = timelineKey,
            FullSize = _screenshotUrlProvider.FullSizeUrl(timelineKey, document.EnvironmentId, a), 
            Thumbnail = _screenshotUrlProvider.ThumbnailUrl(timelineKey, document.EnvironmentId, a), 
            ScreenshotAt = JsonHelper.ToJsonDateTime(a.Key.LocalTime())
        }).ToArray();

        return new JsonResult(screenshotViewModels);
    }

    [Authorize]
    [HttpPost, Route("ensureThumbnail")]
    public async Task<IActionResult> EnsureThumbnail([FromBody] EnsureThumbnailViewModel requestData, CancellationToken cancellationToken)
    {     
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            return StatusCode(400, "Screenshots disabled.");
        }

        // Thumbnail creation only needs read access to the timeline.
        var timeline = await _timelineHandlerHelper.GetTimelineAsync(requestData.TimelineKey, TimelineAccessType.Read, false, cancellationToken);
        var userId = timeline.Owner.UserId;

        var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(404);
        }

        // Names that fail to parse are skipped silently, and the action still returns 200 whatever
        // the outcome for each image.
        foreach (var imageName in requestData.Images)
        {
            var captureFile = ParseScreenshotFromParameters(imageName, userId, document.StorageId);
            if (captureFile != null)
            {
                await _screenshotCaptureFileService.EnsureThumbnailExistsAsync(captureFile, cancellationToken);
            }
        }

        return new StatusCodeResult(200);
    }

    [Authorize]
    [HttpPost, Route("deleteScreenshot")]
    public async Task<IActionResult> DeleteScreenshot([FromBody] DeleteThumbnailViewModel requestData, CancellationToken cancellationToken)
    {     
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            return StatusCode(400, "Screenshots disabled.");
        }

        // Deletion requests Write access, unlike the other screenshot actions.
        var timeline = await _timelineHandlerHelper.GetTimelineAsync(requestData.TimelineKey, TimelineAccessType.Write, false, cancellationToken);
        var userId = timeline.Owner.UserId;

        var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(404);
        }

        // The query string is stripped first: "dir/name.jpg?x=1" becomes "dir/name.jpg", and the
        // parser then keeps only the file name part.
        var parameters = requestData.Image.Split('?')[0];
        var screenshot = ParseScreenshotFromParameters(parameters, userId, document.StorageId);
        if (screenshot == null)
        {
            // An unparsable name throws instead of returning a status code.
            throw new OperationValidationException($"Failed to parse screenshot name '{requestData.Image} or {parameters}'");
        }
        // The capture is deleted with the UserInitiated reason.
        await _screenshotCaptureFileService.DeleteCaptureFileAsync(screenshot, ScreenshotDeleteReason.UserInitiated, cancellationToken);
        return new StatusCodeResult(200);
    }

    [Authorize]
    [HttpGet, Route("getScreenshotUrl")]
    public async Task<IActionResult> GetScreenshotUrl(string timelineKey, long screenshotTime, CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            return StatusCode(400, "Screenshots disabled.");
        }

        var timeline = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, false, cancellationToken);
        var userId = timeline.Owner.UserId;

        var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(404);
        }

        // screenshotTime is in the JSON date number form, the same form ScreenshotAt is sent in,
        // and is converted back before looking up the capture for that moment.
        var snappedFile = await _screenshotCaptureFileService.GetSnapAtAsync(userId, document.StorageId, JsonHelper.FromJsonDateTime(screenshotTime), cancellationToken);

        // The result is 404 when no capture is found, when it has no thumbnail path, or when its
        // thumbnail cannot be ensured.
        if (string.IsNullOrEmpty(snappedFile?.ThumbnailFilePath) || !await _screenshotCaptureFileService.EnsureThumbnailExistsAsync(snappedFile, cancellationToken))
        {
            return new StatusCodeResult(404);
        }

        // The neighbouring captures supply the next and previous times; when either is missing,
        // that time is sent as null.
        var previousSnap = await _screenshotCaptureFileService.GetPreviousSnapAsync(snappedFile, cancellationToken);
        var nextSnap = await _screenshotCaptureFileService.GetNextSnapAsync(snappedFile, cancellationToken);
            
        // A missing width or height falls back to the default thumbnail dimension. The size is
        // then scaled uniformly to fit within the default thumbnail resolution.
        var resultImageSize = new ImageSize(snappedFile.Key.Width ?? BitmapScalingHelper.ThumbnailDefaultSize.Width,
            snappedFile.Key.Height ?? BitmapScalingHelper.ThumbnailDefaultSize.Height).UniformScaleByMaxResolution(BitmapScalingHelper.ThumbnailDefaultSize);
            
        // If that scaling would enlarge the image, the original capture size is kept, so small
        // captures are never reported larger than they are.
        if (resultImageSize.IsUpscaled(new ImageSize(
            snappedFile.Key.Width ?? BitmapScalingHelper.ThumbnailDefaultSize.Width,
            snappedFile.Key.Height ?? BitmapScalingHelper.ThumbnailDefaultSize.Height)))
        {
            resultImageSize = new ImageSize(snappedFile.Key.Width ?? BitmapScalingHelper.ThumbnailDefaultSize.Width,
                snappedFile.Key.Height ?? BitmapScalingHelper.ThumbnailDefaultSize.Height);
        }
            
        var screenshotAnalytics = new ScreenshotViewModel
        {
            TimelineKey = timelineKey,
            FullSize = _screenshotUrlProvider.FullSizeUrl(timelineKey, document.EnvironmentId, snappedFile),
            Thumbnail = _screenshotUrlProvider.ThumbnailUrl(timelineKey, document.EnvironmentId, snappedFile),
            ScreenshotAt = JsonHelper.ToJsonDateTime(snappedFile.Key.LocalTime()),
            NextScreenshotAt = nextSnap == null ? null : JsonHelper.ToJsonDateTime(nextSnap.Key.LocalTime()),
            PreviousScreenshotAt = previousSnap == null ? null : JsonHelper.ToJsonDateTime(previousSnap.Key.LocalTime()),
            Width = resultImageSize.Width,
            Height = resultImageSize.Height
        };

        return new JsonResult(screenshotAnalytics);
    }

    /// <summary>
    /// Tag combination lists take precedence. When any exist, each becomes one group, and the plain
    /// groups are used only to work out its color.
    /// </summary>
    private TimelineDetailsGroupViewModel[] CreateGroups(ActivityReaderResult activityReaderResult)
    {
        if (activityReaderResult.GroupLists.Any())
        {
            return activityReaderResult.GroupLists.Values.Select(c => new TimelineDetailsGroupViewModel()
            {
                Key = c.Key,
                ReportGroupType = c.ReportGroupType,
                GroupId = c.GroupListId.ToString(),
                DisplayName = c.Name.GetTagCombinationDisplayName(),
                IsBillable = c.Name.IsBillable(),
                Color = "#" + TagUtil.GetColor(c.Color, c.GroupIds.Select(d => activityReaderResult.Groups[d]).ToArray(), f => f.Color, g => g.SkipColor),
                IconHash = c.Color
            }).ToArray();
        }
        // Without group lists, each group maps one to one. Its icon hash comes from its 16-pixel
        // icon when present, and from its color otherwise.
        return activityReaderResult.Groups.Values.Select(r => new TimelineDetailsGroupViewModel()
        {
            Key = r.Key,
            ReportGroupType = r.ReportGroupType,
            GroupId = r.GroupId.ToString(),
            DisplayName = r.Name,
            Color = "#" + r.Color,
            IconHash = (r.Icon16 != null ? r.Icon16.GetIconHash() : r.Color)
        }).ToArray();
    }

    /// <summary>
    /// Builds the capture file that a screenshot file name refers to, inside the given user's
    /// storage, or returns null when the name is not a valid capture file name.
    /// </summary>
    private CaptureFile ParseScreenshotFromParameters(string screenshotFileName, int userId, string storageId) 
    {
        // Only the file name part is parsed, so any directory or URL path in front of it is
        // ignored.
        var filename = Path.GetFileName(screenshotFileName);
        if (!CaptureFileHelper.TryParseFileName(filename, out var capturedAt, 
                out var captureIndex, out var width, out var sequenceNumber, 
                out var forceKeep, out var description, out var addIndexToTimestamp))
        {
            return null;
        }
            
        // Only the parsed capture fields go into the storage service, together with the caller's
        // user and storage id, so the request cannot choose another storage.
        return _screenshotStorageService.CreateCaptureFile(
            userId,
            storageId,
            capturedAt,
            captureIndex,
            width,
            sequenceNumber,
            forceKeep,
            description);
    }
}
