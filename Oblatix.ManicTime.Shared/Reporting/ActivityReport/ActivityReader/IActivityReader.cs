using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>Reads a timeline's entities from its activity report.</summary>
public interface IActivityReader
{
	/// <summary>The activities that overlap the time range (local times), with their groups and group lists.</summary>
	Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, bool includeAggregates = false, CancellationToken cancellationToken = default);

	/// <summary>The activities of these ids, with their groups and group lists (none that the report lacks).</summary>
	Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, int[] activityIds, CancellationToken cancellationToken);

	/// <summary>The last <paramref name="count"/> activities that were created, with their groups and group lists.</summary>
	Task<ActivityReaderResult> GetLastCreatedActivitiesAsync(Timeline timeline, int count, CancellationToken cancellationToken);

	/// <summary>
	/// The entities that the changes after <paramref name="updatedAfter"/> up to the report's position created, updated or deleted
	/// (entity ids are the sequences of the changes that created them), with the groups that the activities name.
	/// </summary>
	Task<ActivityUpdateResult> GetUpdatesAsync(Timeline timeline, Report report, DateTime from, DateTime to, bool includeAggregates, RandomSequence updatedAfter,
		CancellationToken cancellationToken);
}

public class ActivityReaderResult
{
	public Dictionary<int, ActivityReportActivity> Activities { get; } = new();

	public Dictionary<int, ReportGroup> Groups { get; } = new();

	public Dictionary<int, ReportGroupList> GroupLists { get; } = new();

	public Dictionary<int, ReportFolder> Folders { get; } = new();
}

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
