/*
 * Declares how a timeline's report activities are read: by time range, by ids, the latest created,
 * and updates given a report, a range and a RandomSequence updatedAfter. Results keep activities,
 * groups, group lists and folders in dictionaries keyed by integer id; the update result adds sets
 * of deleted ids per kind.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

public interface IActivityReader
{
	/// <summary>
	/// Only this overload makes aggregates and cancellation optional, with aggregates off by
	/// default.
	/// </summary>
	Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, bool includeAggregates = false, CancellationToken cancellationToken = default);

	Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, int[] activityIds, CancellationToken cancellationToken);

	Task<ActivityReaderResult> GetLastCreatedActivitiesAsync(Timeline timeline, int count, CancellationToken cancellationToken);

	Task<ActivityUpdateResult> GetUpdatesAsync(Timeline timeline, Report report, DateTime from, DateTime to, bool includeAggregates, RandomSequence updatedAfter,
		CancellationToken cancellationToken);
}

/// <summary>
/// Every collection starts empty and is get-only, so a reader fills it in place.
/// </summary>
public class ActivityReaderResult
{
	public Dictionary<int, ActivityReportActivity> Activities { get; } = new();

	public Dictionary<int, ReportGroup> Groups { get; } = new();

	public Dictionary<int, ReportGroupList> GroupLists { get; } = new();

	public Dictionary<int, ReportFolder> Folders { get; } = new();
}

/// <summary>
/// Deleted ids sit in sets, so an id reported twice is kept once.
/// </summary>
public class ActivityUpdateResult
{
	public Dictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get; } = new();

	public Dictionary<int, ReportGroup> CreatedOrUpdatedGroups { get; } = new();

	public Dictionary<int, ReportGroupList> CreatedOrUpdatedGroupLists { get; } = new();

	public Dictionary<int, ReportFolder> CreatedOrUpdatedFolders { get; } = new();

	public HashSet<int> DeletedActivityIds { get; } = new();

	public HashSet<int> DeletedGroupIds { get; } = new();

	public HashSet<int> DeletedGroupListIds { get; } = new();

	public HashSet<int> DeletedFolderIds { get; } = new();
}
