/*
 * Empty marker interface with no members.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

public interface IDayOfWeekQuery
{
}
