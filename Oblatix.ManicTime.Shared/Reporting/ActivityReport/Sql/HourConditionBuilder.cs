/*
 * Turns hour ranges into half-open SQL conditions joined by or, prefixed with where on request.
 * With no ranges it yields empty text or null.
 */
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;

public static class HourConditionBuilder
{
	public static string GetHourConditions(Tuple<DbQueryParameter, DbQueryParameter>[] hourRanges, bool withWhere)
	{
		if (hourRanges.Length == 0)
		{
			return withWhere ? "" : null;
		}
		var conditions = string.Join(" or ", hourRanges.Select(r => $"(Hour >= @{r.Item1.Name} and Hour < @{r.Item2.Name})"));
		return withWhere ? "where " + conditions : conditions;
	}
}
