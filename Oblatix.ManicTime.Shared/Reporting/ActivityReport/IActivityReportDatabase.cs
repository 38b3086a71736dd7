/*
 * Declares cancellable asynchronous lookups of reports, group lists and groups, keyed by publish
 * key, report group type, a key start string, keys or group ids. The activity database exposes a
 * per-entity database through a property, and both hand back the same Report record.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public interface IActivityReportDatabase
{
	IEntityReportDatabase EntityReportDatabase { get; }

	Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	Task<ReportGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken);

	Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType reportGroupType, string[] keys, CancellationToken cancellationToken);

	Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken);
}

public interface IEntityReportDatabase
{
	Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken);

	Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken);
}

/// <summary>
/// Carries only a name for each common group that GetCommonGroupsAsync returns.
/// </summary>
public class ActivityReportCommonGroup
{
	public string Name { get; set; }
}
