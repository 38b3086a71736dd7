/*
 * Runs activity searches over one user's published timelines and acts on the matches: paged
 * listing, file export, bulk delete and bulk tagging. Each path first narrows the timeline
 * service's list to the user's timelines of one type, optionally on one environment, that have a
 * public change log, then streams matches from the activity searcher ordered by end time, newest
 * first. Writes that change a timeline go through a retry helper that reloads the timeline after a
 * concurrency conflict, and the timeline each write returns is passed to the next write.
 * Environment ids become display names through the environment database, with the server's own
 * environment shown as "Server".
 */
using System.Data;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Common;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.Exporter;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Searching;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Search;

public class SearchService
{
    readonly ActivitySearcher _activitySearcher;
    readonly ITimelineService _timelineService;
    readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    readonly ActivityExporterService _activitySearchExporterService;
    readonly ServerTagTimelineService _serverTagTimelineService;
    readonly GlobalAppSettings _globalAppSettings;
    readonly ActivityService _activityService;
    readonly ReportService _reportService;
    readonly IUserDatabase _userDatabase;
    readonly TagService _tagService;

    public SearchService(
        ActivitySearcher activitySearcher,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        GlobalAppSettings globalAppSettings,
        ActivityService activityService,
        ReportService reportService,
        TagService tagService,
        IUserDatabase userDatabase,
        ServerTagTimelineService serverTagTimelineService,
        ActivityExporterService activitySearchExporterService)
    {
        _activitySearcher = activitySearcher;
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _globalAppSettings = globalAppSettings;
        _activityService = activityService;
        _reportService = reportService;
        _tagService = tagService;
        _userDatabase = userDatabase;
        _serverTagTimelineService = serverTagTimelineService;
        _activitySearchExporterService = activitySearchExporterService;
    }

    /// <summary>
    /// Returns at most about one page of matches plus a query for the next page, or a null
    /// continuation when the results run out.
    /// </summary>
    public async Task<SearchResult> SearchAsync(SearchQuery query, bool waitForReports, CancellationToken cancellationToken)
    {
        DateTime? fromTime = null;

        var activities = new List<ActivityReportActivity>();

        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        // Waits for the "Activity" report of each timeline to reach that timeline's last change
        // id, one timeline after another, with a five-second limit on each wait.
        if (waitForReports)
        {
            foreach (var timeline in timelines)
            {
                await _reportService.WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }

        // MaxCount is removed here so the inner enumerator does not cut the stream; the page limit
        // is applied in this loop instead.
        await foreach (var searchItem in EnumerateAsync(
            query with { MaxCount = null },
            timelines,
            order,
            cancellationToken).ConfigureAwait(false))
        {
            // Once the page is full, items that share the last kept end time are still added, so
            // equal end times are never split across pages. Example with MaxCount 2 and end times
            // 10:05, 10:03, 10:03, 10:01: the first three are kept, and 10:01 becomes fromTime.
            // With a null MaxCount the limit is int.MaxValue and no continuation is made.
            if (activities.Count >= (query.MaxCount ?? int.MaxValue))
            {
                if (activities[^1].EndTime != searchItem.EndTime)
                {
                    fromTime = searchItem.EndTime.DateTime;

                    break;
                }
            }

            activities.Add(searchItem);
        }

        // The continuation keeps the user, environment, type, start time, filter and page size,
        // and passes the end time of the first item not taken in two further arguments.
        var continuationQuery = fromTime is null
            ? null : new SearchQuery(
                query.UserId,
                query.EnvironmentId,
                query.TimelineType,
                query.FromTime,
                fromTime,
                fromTime,
                query.Filter,
                query.MaxCount);

        return new SearchResult(activities.ToArray(), continuationQuery);
    }

    /// <summary>
    /// Returns the distinct timeline type names, sorted, and the environments that host the user's
    /// published timelines.
    /// </summary>
    public async Task<SearchParameters> GetSearchParametersAsync(int userId, CancellationToken cancellationToken)
    {
        var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var timelines = allTimelines.Where(a => a.OwnerId == userId && a.PublicChangeLog is not null).ToArray();
        var devices = await GetDevicesAsync(timelines.Select(a => a.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);
        var environments = devices.Values.ToArray();

        return new SearchParameters(
            timelines.Select(a => a.Schema.Type.Name).Distinct().OrderBy(a => a).ToArray(),
            environments);
    }

    /// <summary>
    /// Writes a header and then one row per match to the named file. The first timeline's base type
    /// name is passed to the exporter, or null when no timeline matches. Unlike SearchAsync, the
    /// query's MaxCount is applied by the enumerator here.
    /// </summary>
    public async Task ExportAsync(SearchQuery query, ExportType exportType, string fileName, CancellationToken cancellationToken)
    {
        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);
        var environments = await GetDevicesAsync(timelines.Select(a => a.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);

        await using var exporter = await _activitySearchExporterService.OpenAsync(
            _globalAppSettings.GetSnapshot().GetExportSettings(),
            fileName,
            exportType,
            query.TimelineType,
            timelines.FirstOrDefault()?.Schema.Type.BaseType.Name,
            true,
            cancellationToken).ConfigureAwait(false);

        await exporter.ExportHeaderAsync(cancellationToken);

        // This enumeration loads the timelines again; the array loaded above is still used to look
        // up environment names.
        await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
        {
            // A false result from the exporter ends the export early.
            if (!await ExportActivityAsync(exporter, query, timelines, environments, activity, cancellationToken).ConfigureAwait(false))
            {
                break;
            }
        }
    }

    /// <summary>
    /// When the query names no environment, the activity's own timeline is found by publish key,
    /// and Single throws unless exactly one timeline matches. The dictionary indexer throws
    /// KeyNotFoundException if that environment is not in the environment database.
    /// </summary>
    async Task<bool> ExportActivityAsync(ActivityExporter exporter, SearchQuery query, Timeline[] timelines, Dictionary<string, SearchEnvironment> environments, ActivityReportActivity activity, CancellationToken cancellationToken)
    {
        return await exporter.ExportActivityAsync(
                activity,
                environments[string.IsNullOrEmpty(query.EnvironmentId) ? timelines.Single(a => a.PublishKey == activity.TimelinePublishKey).EnvironmentId : query.EnvironmentId].Name,
                query.FromTime,
                query.ToTime,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every match timeline by timeline, in chunks of chunkSize ids. The query's MaxCount,
    /// if set, limits each timeline separately.
    /// </summary>
    public async Task DeleteAllAsync(SearchQuery query, int chunkSize = 1000, CancellationToken cancellationToken = default)
    {
        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        foreach (var timeline in timelines)
        {
            // All ids for the timeline are read into an array before any delete runs, so no
            // deletion happens while the search is still being read.
            var activityIds = await EnumerateAsync(query, [timeline], order, cancellationToken).Select(a => a.ActivityId).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            var tryTimeline = timeline;

            // Example: 2500 ids with the default chunk size give deletes of 1000, 1000 and 500.
            // The timeline returned by each delete is used for the next chunk.
            foreach (var activityIdChunk in activityIds.Chunk(chunkSize))
            {
                tryTimeline = await ExecuteWithRetry(tryTimeline, async tryTimeline =>
                {
                    var tuple = await _activityService.DeleteActivitiesAsync(tryTimeline, activityIdChunk, cancellationToken).ConfigureAwait(false);

                    return tuple.Item1;
                }, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Applies one tag combination and notes to the time ranges of every match, saved on the user's
    /// server tag timeline. GetServerUserAsync throws unless exactly one non-deleted user has the
    /// id.
    /// </summary>
    public async Task TagAllAs(SearchQuery query, int? activityId, string notes, string tagCombination, bool isBillable, TagMode tagMode, CancellationToken cancellationToken)
    {
        var serverTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(await GetServerUserAsync(query.UserId, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        var dayStartShift = GetDayStartShift();

        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var allTagsSorted = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagUtil.GetTagCombinationDisplayKeyFromName(tagCombination));

        if (isBillable)
        {
            // The billable label is added to the tag list before the display key is built, so it
            // becomes part of the saved tags.
            allTagsSorted = allTagsSorted.Append(TagLabels.Billable).ToArray();
        }

        var displayKey = TagUtil.GetDisplayKey(allTagsSorted);

        // Time ranges are grouped by day, where days are shifted by the configured day start
        // shift. One activity can add ranges to several days.
        var timeIntervals = new Dictionary<DateOnly, List<ActivityTimeInterval>>();
        DateOnly? currentDate = null;
        var updatedTimeline = serverTimeline;
        bool hasMoreActivities = true;

        // Each pass reads matches until more than 30 days are gathered. It then saves them and
        // runs the search again with ToTime moved back, which keeps the number of days held in
        // memory bounded.
        while (hasMoreActivities)
        {
            hasMoreActivities = false;

            await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
            {
                var endDate = activity.EndTime.AsEndDateOnly(dayStartShift);

                // The batch only breaks when the end day moves earlier, so every activity ending
                // on the current day is gathered before the save. The activity that triggers the
                // break is left for the next pass. currentDate is set to its day so the next pass
                // does not break on its first item.
                if (currentDate is not null && endDate < currentDate && timeIntervals.Keys.Count > 30)
                {
                    query = query with { ToTime = activity.EndTime.DateTime };
                    hasMoreActivities = true;
                    currentDate = endDate;

                    // Stop accumulating, save current batch and get next query results
                    break;
                }

                currentDate = endDate;

                foreach (var (date, interval) in GetIntervalsByDate(activity, dayStartShift))
                {
                    if (!timeIntervals.TryGetValue(date, out var intervals))
                    {
                        intervals = [];
                        timeIntervals.Add(date, intervals);
                    }

                    intervals.Add(interval);
                }
            }

            // Saves one call per day, carrying the returned timeline forward. Each day is removed
            // after it is saved, so the dictionary is empty when the next pass starts.
            async Task Save()
            {
                foreach (var date in timeIntervals.Keys.ToArray())
                {
                    var activitiesToSave = timeIntervals[date]
                        .Select(a => new TagActivityToSave(activityId, displayKey, notes, a))
                        .ToArray();

                    updatedTimeline = await ExecuteWithRetry(updatedTimeline, async timeline =>
                    {
                        var result = await _tagService.SaveAsync(timeline, activitiesToSave, tagMode, null, cancellationToken).ConfigureAwait(false);

                        return result.UpdatedTimeline;
                    }, cancellationToken).ConfigureAwait(false);

                    timeIntervals.Remove(date);
                }
            }

            await Save().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Splits the activity's start-to-end range at shifted day boundaries, building each piece with
    /// ActivityTimeInterval.CreateValidOrNull.
    /// </summary>
    private IEnumerable<(DateOnly, ActivityTimeInterval)> GetIntervalsByDate(ActivityReportActivity activity, TimeSpan dayStartShift)
    {
        return DayStartShiftHelper.GetIntervalsByDate(activity.StartTime, activity.EndTime, dayStartShift, ActivityTimeInterval.CreateValidOrNull);
    }

    /// <summary>
    /// Public entry that resolves the query's timelines and streams their matches in the given
    /// order.
    /// </summary>
    public async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(SearchQuery query, ActivityReader.EnumerateActivitiesOrder order, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        await foreach (var activity in EnumerateAsync(query, timelines, order, cancellationToken))
        {
            yield return activity;
        }
    }

    /// <summary>
    /// Streams matches from the searcher over the given timeline keys, time range and filter. The
    /// stream stops once the count passes MaxCount; for example, with MaxCount 3 the fourth item is
    /// read but not returned. A null MaxCount makes the comparison false, so there is no limit.
    /// </summary>
    async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(SearchQuery query, Timeline[] timelines, ActivityReader.EnumerateActivitiesOrder order, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var count = 0;

        await foreach (var activity in _activitySearcher.SearchAsync(
            new ActivitySearcherQuery(
                timelines.Select(a => a.TimelineKey).ToArray(),
                query.FromTime,
                query.ToTime,
                query.Filter,
                order),
            cancellationToken).WithCancellation(cancellationToken))
        {
            count++;

            if (count > query.MaxCount)
            {
                yield break;
            }

            yield return activity;
        }
    }

    /// <summary>
    /// Keeps timelines owned by the query's user whose schema type name matches exactly and that
    /// have a public change log. A null or empty EnvironmentId means every environment.
    /// </summary>
    async Task<Timeline[]> GetTimelinesAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        return timelines.Where(a => a.OwnerId == query.UserId && a.Schema.Type.Name == query.TimelineType
                && (string.IsNullOrEmpty(query.EnvironmentId) || a.EnvironmentId == query.EnvironmentId)
                && a.PublicChangeLog is not null)
            .ToArray();
    }

    async Task<ServerUser> GetServerUserAsync(int userId, CancellationToken cancellationToken)
    {
        var serverUsers = await _userDatabase.GetAsync(
            UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

        return serverUsers.Single();
    }

    /// <summary>
    /// Maps each given environment id to a name, using "Server" for the environment in the app
    /// settings and the display name for all others. Ids missing from the database are left out,
    /// and a duplicate id in the database makes ToDictionary throw.
    /// </summary>
    async Task<Dictionary<string, SearchEnvironment>> GetDevicesAsync(IEnumerable<string> timelinesEnvironmentIds, CancellationToken cancellationToken)
    {
        var environmentIds = timelinesEnvironmentIds.ToHashSet();
        var appSettings = _globalAppSettings.GetSnapshot();
        var deviceInfo = appSettings.GetEnvironment();

        return (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => environmentIds.Contains(a.Environment.EnvironmentId))
            .Select(a => new SearchEnvironment(
                EnvironmentId: a.Environment.EnvironmentId,
                Name: a.Environment.EnvironmentId == deviceInfo.EnvironmentId ? "Server" : a.GetDisplayName()))
            .ToDictionary(a => a.EnvironmentId, a => a);
    }

    /// <summary>
    /// Runs the write and returns the timeline it produces. After a ConcurrencyException it reloads
    /// the timeline by key and tries again, up to three attempts in all; the third conflict is
    /// rethrown. Other exceptions propagate at once, and cancellation is checked before each
    /// attempt.
    /// </summary>
    async Task<Timeline> ExecuteWithRetry(Timeline timeline, Func<Timeline, Task<Timeline>> executeAsync, CancellationToken cancellationToken)
    {
        var tryCount = 0;
        var tryTimeline = timeline;

        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                return await executeAsync(tryTimeline).ConfigureAwait(false);
            }
            catch (ConcurrencyException)
            {
                tryCount += 1;

                if (tryCount == 3)
                {
                    throw;
                }

                // The reload ignores the caller's token, so it can finish even after cancellation;
                // the next attempt then throws at the cancellation check.
                tryTimeline = await _timelineService.GetTimelineAsync(tryTimeline.TimelineKey, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Reads the day start shift from a fresh settings snapshot on each call.
    /// </summary>
    private TimeSpan GetDayStartShift()
    {
        var appSettings = _globalAppSettings.GetSnapshot();
        return appSettings.GetDayStartShiftAsTimeSpan();
    }
}
