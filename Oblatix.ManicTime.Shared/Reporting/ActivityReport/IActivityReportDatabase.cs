namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The activity reports: a report a timeline publish key, with its activities, groups and group times.</summary>
public interface IActivityReportDatabase
{
	IEntityReportDatabase EntityReportDatabase { get; }

	/// <summary>The report of the publish key; null while it holds no change.</summary>
	Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>
	/// The group lists of all reports (one a key: GroupListId is 0) of the type whose key starts with the single tags of
	/// <paramref name="keyStart"/> and goes on with more; all of them when it is empty.
	/// </summary>
	Task<ReportGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken);

	/// <summary>The groups of the type of all reports whose keys are given (compared ignoring case), in the order of the keys.</summary>
	Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType reportGroupType, string[] keys, CancellationToken cancellationToken);

	/// <summary>The stored reports (none is kept in memory).</summary>
	Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken);
}

/// <summary>The reports that hold a timeline's entities.</summary>
public interface IEntityReportDatabase
{
	/// <summary>The report of the publish key; null while it holds no change.</summary>
	Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>The report's group lists of these keys (in any casing).</summary>
	Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken);

	Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken);
}

/// <summary>A group as all reports know it by its key.</summary>
public class ActivityReportCommonGroup
{
	public string Name { get; set; }
}
