/*
 * Value-equal key pairing a time grouping with an hour sign.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

public record TableHourQueryKey(ActivityReportTimeGrouping TimeGrouping, string HourSign);
