/*
 * An enum with no named values; only casts or default produce values.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

public enum TagLabelFilterType
{
}
