using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>A time table that a query reads, and the sign of its seconds: "" adds them, "-" takes them away.</summary>
public record TableHourQueryKey(ActivityReportTimeGrouping TimeGrouping, string HourSign);
