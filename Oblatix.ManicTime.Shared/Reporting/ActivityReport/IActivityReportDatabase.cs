namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The activity reports: a report a timeline publish key, with its activities, groups and group times.</summary>
public interface IActivityReportDatabase
{
	IEntityReportDatabase EntityReportDatabase { get; }

	/// <summary>The stored reports (none is kept in memory).</summary>
	Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken);
}

/// <summary>The reports that hold a timeline's entities.</summary>
public interface IEntityReportDatabase
{
	/// <summary>The report of the publish key; null while it holds no change.</summary>
	Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken);
}
