/*
 * Builds the data for the signed-in user's add-tag screen. It finds the user's server tag timeline
 * and, if that timeline has changes, first waits on the activity report at its last change id so
 * recent tags can reflect the newest tagging. Recent tag combinations are kept only when the
 * user's approved tags allow them, colored from their group list and groups, and sorted newest
 * first. The approved tags' display keys and the billable label text are returned with them.
 * TagActivityModel and TimeInterval turn millisecond JSON times into activity intervals.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Personal;

[Route("ui-api/personal/addTag")]
public class AddTagController : Controller
{
    private readonly RecentTagsReport _recentTagsReport;
    private readonly ReportService _reportService;
    private readonly RequestStore _requestStore;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ApprovedTagsService _approvedTagsService;
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly IActivityReportDatabase _activityReportDatabase;

    public AddTagController(
        RecentTagsReport recentTagsReport,
        ReportService reportService,
        RequestStore requestStore,
        ServerTagTimelineService serverTagTimelineService,
        ApprovedTagsService approvedTagsService,
        TagCombinationListService tagCombinationListService,
        IActivityReportDatabase activityReportDatabase)
    {
        _recentTagsReport = recentTagsReport;
        _reportService = reportService;
        _requestStore = requestStore;
        _serverTagTimelineService = serverTagTimelineService;
        _approvedTagsService = approvedTagsService;
        _tagCombinationListService = tagCombinationListService;
        _activityReportDatabase = activityReportDatabase;
    }

    [HttpGet]
    [Route("get")]
    [Authorize]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(_requestStore.User.UserId, cancellationToken);
        if (serverTagTimeline is null)
        {
            // A user without a server tag timeline gets a null result instead of a view model.
            return null;
        }

        var lastChangeId = serverTagTimeline.GetLastChangeId();
        if (lastChangeId != null)
        {
            // Skipped when the timeline has no last change id; otherwise the five-second limit
            // passed here bounds the wait before reading recent tags.
            await _reportService.WaitForReportAsync(
                "Activity",
                serverTagTimeline.PublishKey,
                lastChangeId,
                TimeSpan.FromSeconds(5),
                cancellationToken);
        }

        var currentUserTagCombinationsWithHash =
            await _tagCombinationListService.GetCurrentUserTagCombinationsAsync(cancellationToken).ConfigureAwait(false);
        var approvedTagsContainer = _approvedTagsService.GetApprovedTagsContainer(currentUserTagCombinationsWithHash);

        var recentTags = await _recentTagsReport.GetAsync(
            new GetRecentTagsQuery(new[] { serverTagTimeline.PublishKey }),
            cancellationToken);

        // Each entry keeps the raw combination, which is later the group-list key and billable
        // source, plus a validation form of single tags in one casing with notes and change
        // sequence; only entries whose tags pass the approved container remain.
        var allowedRecentTagList = recentTags
            .Select(a => new
            {
                a.TagCombination,
                TagCombinationToValidate = new TagCombinationWithTimestamp(
                    tags: TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a.TagCombination),
                    notes: a.Notes,
                    updatedTimestamp: a.ChangeSequence)
            })
            .Where(a => approvedTagsContainer.IsApproved(a.TagCombinationToValidate.Tags))
            .ToArray();

        // Combinations are deduplicated ignoring case, so "A, B" and "a, b" are requested once.
        var groupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(
            serverTagTimeline.PublishKey,
            allowedRecentTagList.Select(a => a.TagCombination).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            cancellationToken);
        // The case-insensitive keys match the deduplication above; ToDictionary throws if two
        // returned keys differ only by case.
        var groupListsByKey = groupLists.ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);

        var groups = await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(
            serverTagTimeline.PublishKey,
            groupListsByKey.Values.SelectMany(a => a.GroupIds).Distinct().ToArray(),
            cancellationToken);
        // Both dictionaries are indexed directly below, so a combination without a group list, or
        // a group id without a group, throws KeyNotFoundException.
        var groupsById = groups.ToDictionary(a => a.GroupId);

        // Display text drops labels, order is the change sequence, and color is "#" plus
        // TagUtil.GetColor over the list color and its groups, with each group's SkipColor flag
        // passed in; descending order puts the most recent change first.
        var recentTagViewModels = allowedRecentTagList
            .Select(
                a =>
                    new RecentTagViewModel(
                        tagCombination: TagUtil.GetDisplayNameWithoutLabels(a.TagCombinationToValidate.Tags),
                        notes: a.TagCombinationToValidate.Notes,
                        order: a.TagCombinationToValidate.UpdatedTimestamp,
                        color: "#" + TagUtil.GetColor(
                            groupListsByKey[a.TagCombination].Color,
                            groupListsByKey[a.TagCombination].GroupIds.Select(c => groupsById[c]).ToArray(),
                            d => d.Color,
                            f => f.SkipColor),
                        billable: TagLabels.IsBillable(a.TagCombination)))
            .OrderByDescending(a => a.Order)
            .ToArray();

        // All approved tags for the user are listed, whether or not they appear among recent tags.
        var serverTags = _approvedTagsService.GetApprovedTags(currentUserTagCombinationsWithHash)
            .Select(a => TagUtil.GetDisplayKey(a.Tags))
            .ToArray();
        return new AddTagViewModel
            {
                RecentTags = recentTagViewModels,
                ServerTags = serverTags,
                BillableLabel = TagLabels.Billable.TrimStart(':'),
            };
    }
}

public class TagActivityModel
{
    public int? ActivityId { get; set; }
    public string TagCombination { get; set; }
    public string Notes { get; set; }
    public TimeInterval[] TimeIntervals { get; set; }
    public string Date { get; set; }
    public bool IsBillable { get; set; }

    /// <summary>
    /// Recomputed on every read; CreateValidOrNull gives null entries for invalid intervals rather
    /// than dropping them, and TimeIntervals must be set or Select throws.
    /// </summary>
    public ActivityTimeInterval[] ActivityTimeIntervals => TimeIntervals.Select(a => ActivityTimeInterval.CreateValidOrNull(a.From, a.To))
        .ToArray();
}

public class TimeInterval
{
    public long FromMilliSeconds { get; set; }
    public long ToMilliSeconds { get; set; }
    /// <summary>
    /// Both times are derived from the millisecond fields through JsonHelper on each read.
    /// </summary>
    public DateTimeOffset From => (DateTimeOffset)JsonHelper.FromJsonDateTime(this.FromMilliSeconds);
    public DateTimeOffset To => (DateTimeOffset)JsonHelper.FromJsonDateTime(this.ToMilliSeconds);
}

public class AddTagViewModel
{
    public RecentTagViewModel[] RecentTags { get; set; }
    public string[] ServerTags { get; set; }
    public string BillableLabel { get; set; }
}
