using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;

public static class HourConditionBuilder
{
	/// <summary>
	/// The condition that the Hour column is in one of the ranges (from included, to excluded), with "where" before it
	/// when <paramref name="withWhere"/>; without ranges, no condition ("" with where, else null).
	/// </summary>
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
