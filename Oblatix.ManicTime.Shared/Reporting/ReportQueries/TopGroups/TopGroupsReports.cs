/*
 * Reports the groups of one type with the most hours across the query's reports, together with the
 * total hours. It builds one day-grouped hour range from the optional dates, shifted by the
 * configured day start. It runs a total query and a top groups query on one connection, then loads
 * common group details for the top ids and joins them, dropping top rows whose group was not
 * found.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;

public class TopGroupsReports
{
	private readonly SqlActivityReportDatabase _database;
	private readonly GlobalAppSettings _globalAppSettings;

	public TopGroupsReports(SqlActivityReportDatabase database, GlobalAppSettings globalAppSettings)
	{
		_database = database;
		_globalAppSettings = globalAppSettings;
	}

	public async Task<TopGroupsReportsResult> GetAsync(GetTopGroupsQuery query, CancellationToken cancellationToken)
	{
		var reportIds = query.Query.ReportIds.Distinct().ToArray();
		// GroupType must be set; a null value throws InvalidOperationException here, even before
		// the empty check.
		var type = (byte)query.Query.GroupType!.Value;
		if (reportIds.Length == 0)
		{
			return new TopGroupsReportsResult(0, Array.Empty<GroupReportResult>());
		}

		var shift = _globalAppSettings.GetSnapshot().GetDayStartShift();
		// A missing From or To widens the range to DateTime.MinValue or MaxValue. With shift 4 and
		// From 1 Jan, the range starts 1 Jan 04:00 and ends at the day after To, at 04:00.
		var hours = new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
		{
			[new(ActivityReportTimeGrouping.Day, "")] = new[]
			{
				Tuple.Create(new DbQueryParameter("FromHour", query.From?.StartDateTime().AddHours(shift) ?? DateTime.MinValue),
					new DbQueryParameter("ToHour", query.To?.StartDateTime().AddDays(1).AddHours(shift) ?? DateTime.MaxValue)),
			},
		};
		// Both queries share these hour parameters, so their names must differ across all ranges.
		var parameters = hours.Values.SelectMany(a => a).SelectMany(a => new[] { a.Item1, a.Item2 }).ToArray();
		var provider = _database.Provider;
		using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var total = await connection.QueryAsync(DbQuery.Create(provider.GetTotalHoursSql(reportIds, type, hours, query.DaysOfWeek, query.HoursOfDay, shift), parameters),
			cancellationToken).ConfigureAwait(false);
		var top = await connection.QueryAsync(DbQuery.Create(provider.GetTopGroupsSql(reportIds, type, query.MaxResultCount, hours, query.DaysOfWeek, query.HoursOfDay, shift),
			parameters), cancellationToken).ConfigureAwait(false);
		// An empty top list skips the group lookup.
		var groups = top.Length == 0
			? Array.Empty<DbRow>()
			: await connection.QueryAsync(DbQuery.Create(provider.GetGroupReportCommonGroupsSql(top.Select(a => a.Get<int>(0)))), cancellationToken).ConfigureAwait(false);
		var groupById = groups.ToDictionary(a => a.Get<int>(0));
		// Single throws unless exactly one total row comes back; null seconds give 0 hours, and
		// 5400 seconds give 1.5.
		return new TopGroupsReportsResult(ToHours(total.Single()[0]), top.Where(a => groupById.ContainsKey(a.Get<int>(0))).Select(a =>
		{
			var group = groupById[a.Get<int>(0)];
			// Group columns 4, 5 and 6 are read as key, name and colour.
			return new GroupReportResult(group.Get<string>(4), group.Get<string>(5), group.Get<string>(6), (ReportGroupType)type, ToHours(a[1]));
		}).ToArray());
	}

	private static double ToHours(object seconds) => seconds == null ? 0 : Convert.ToDouble(seconds) / 3600;
}

public sealed record GetTopGroupsQuery(Date? From, Date? To, DayOfWeek[] DaysOfWeek, int[] HoursOfDay, int? MaxResultCount, CommonReportQuery Query);

public sealed record TopGroupsReportsResult(double TotalHours, GroupReportResult[] GroupReportResults);

public sealed record GroupReportResult(string Key, string Name, string Color, ReportGroupType ReportGroupType, double TotalHours);
