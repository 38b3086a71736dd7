/*
 * Builds per-group daily active-time statistics. GetAsync reads activities and each report's first
 * activity time in chunks of distinct report ids over one connection. For each group it then
 * splits activities into day or hour pieces, keeps the chosen weekdays and summarises each day
 * that has active time. Split cuts intervals at shifted day or hour boundaries, TotalTime counts
 * overlapping intervals once, and Average averages spans by ticks.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

public class ActiveTimeReport
{
	private const int MaxParameters = 500;
	private readonly SqlActivityReportDatabase _database;

	public ActiveTimeReport(SqlActivityReportDatabase database)
	{
		_database = database;
	}

	public async Task<GetActiveTimeGroup[]> GetAsync(GetActiveTimeQuery query, CancellationToken cancellationToken)
	{
		// With shift 4, a query from 1 to 2 Jan covers 1 Jan 04:00 up to 3 Jan 04:00.
		var shift = TimeSpan.FromHours(query.DayStartShift);
		var from = query.From.StartDateTime() + shift;
		var to = query.To.StartDateTime().AddDays(1) + shift;
		var activities = new List<(int ReportId, DateTime Start, DateTime End, bool Active)>();
		var firstTimes = new Dictionary<int, DateTime>();
		using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
		{
			foreach (var batch in query.Groups.SelectMany(a => a.Reports).Select(a => a.ReportId).Distinct().Chunk(MaxParameters))
			{
				var parameters = batch.Select((a, i) => new DbQueryParameter("R" + i, a)).ToArray();
				var names = parameters.Select(a => a.Name).ToArray();
				var rows = await connection.QueryAsync(DbQuery.Create(_database.Provider.GetActiveTimeActivitiesSql(names, from, to), parameters.Concat(new[]
				{
					new DbQueryParameter("FromHour", SqlActivityReportDatabase.ToHour(from)), new DbQueryParameter("ToHour", SqlActivityReportDatabase.ToHour(to.AddTicks(-1))),
					new DbQueryParameter("FromTime", from), new DbQueryParameter("ToTime", to),
				}).ToArray()), cancellationToken).ConfigureAwait(false);
				// Rows with a null report id are skipped. An activity counts as active unless
				// column 3 is false, so null means active.
				activities.AddRange(rows.Where(a => a[0] != null).Select(a => (a.Get<int>(0), a.Get<DateTime>(4), a.Get<DateTime>(5), a.Get<bool?>(3) != false)));

				rows = await connection.QueryAsync(DbQuery.Create(_database.Provider.GetFirstLastActivitiesSql(names, true), parameters), cancellationToken).ConfigureAwait(false);
				// Report ids are distinct across chunks, so each first time is set only once.
				foreach (var row in rows.Where(a => a[1] != null))
				{
					firstTimes[row.Get<int>(0)] = row.Get<DateTime>(1);
				}
			}
		}

		return query.Groups.Select(group =>
		{
			var userByReport = group.Reports.ToDictionary(a => a.ReportId, a => a.UserId);
			// A piece belongs to the day of its start minus the shift: with shift 4, a piece
			// starting 2 Jan 03:00 counts for 1 Jan. Days that hold only away pieces are dropped.
			var days = activities.Where(a => userByReport.ContainsKey(a.ReportId))
				.SelectMany(a => Split(a.Start, a.End, from, to, shift, query.HoursOfDay).Select(p => (User: userByReport[a.ReportId], Day: (p.Start - shift).Date, p.Start, p.End, a.Active)))
				.Where(a => query.DaysOfWeek == null || query.DaysOfWeek.Contains(a.Day.DayOfWeek))
				.GroupBy(a => a.Day)
				.Where(a => a.Any(p => p.Active))
				.OrderBy(a => a.Key)
				.Select(day =>
				{
					// Each user's active span runs from the earliest active start to the latest
					// active end of the day.
					var users = day.Where(a => a.Active).GroupBy(a => a.User).ToDictionary(a => a.Key, a => (Start: a.Min(p => p.Start), End: a.Max(p => p.End)));
					// Away pieces are clipped to their user's active span; pieces lying outside it
					// get no positive length and are dropped.
					var away = day.Where(a => !a.Active && users.ContainsKey(a.User))
						.Select(a => (users[a.User].End < a.End ? users[a.User].End : a.End) - (users[a.User].Start > a.Start ? users[a.User].Start : a.Start))
						.Where(a => a > TimeSpan.Zero).ToArray();
					// Average start and end are offsets from the day's midnight, so they include
					// the shift. Total active time merges each user's overlaps before summing
					// across users.
					return new GetActiveTimeDay
					{
						Day = new Date(day.Key), ActiveAverageStartTime = Average(users.Values.Select(a => a.Start - day.Key)),
						ActiveAverageEndTime = Average(users.Values.Select(a => a.End - day.Key)),
						ActiveTotalTime = TimeSpan.FromTicks(day.Where(a => a.Active).GroupBy(a => a.User).Sum(a => TotalTime(a.Select(p => (p.Start, p.End))).Ticks)),
						UserIds = users.Keys.ToArray(),
						AwayTotalTime = TimeSpan.FromTicks(away.Sum(a => a.Ticks)), AwayCount = away.Length,
					};
				})
				.ToArray();
			var first = group.Reports.Where(a => firstTimes.ContainsKey(a.ReportId)).Select(a => firstTimes[a.ReportId]).ToArray();
			return new GetActiveTimeGroup
			{
				GroupId = group.GroupId,
				GroupName = group.GroupName,
				ActiveDays = days,
				ActiveAverageStartTime = days.Length == 0 ? null : Average(days.Select(a => a.ActiveAverageStartTime)),
				ActiveAverageEndTime = days.Length == 0 ? null : Average(days.Select(a => a.ActiveAverageEndTime)),
				FirstActivityTime = first.Length == 0 ? null : first.Min(),
			};
		}).ToArray();
	}

	/// <summary>
	/// Clips the interval to from and to, then cuts it at each shifted midnight, or at each clock
	/// hour when hoursOfDay is set, keeping only pieces whose start hour is listed. For example,
	/// 09:30 to 11:15 with hours {10} yields only 10:00 to 11:00.
	/// </summary>
	private static IEnumerable<(DateTime Start, DateTime End)> Split(DateTime start, DateTime end, DateTime from, DateTime to, TimeSpan shift, int[] hoursOfDay)
	{
		start = start < from ? from : start;
		end = end > to ? to : end;
		while (start < end)
		{
			var next = hoursOfDay == null ? (start - shift).Date.AddDays(1) + shift : start.Date.AddHours(start.Hour + 1);
			next = next < end ? next : end;
			if (hoursOfDay == null || hoursOfDay.Contains(start.Hour))
			{
				yield return (start, next);
			}

			start = next;
		}
	}

	/// <summary>
	/// Counts only the part of each start-sorted interval that lies past the furthest end so far: 9
	/// to 11 and 10 to 12 give 3 hours, not 4.
	/// </summary>
	private static TimeSpan TotalTime(IEnumerable<(DateTime Start, DateTime End)> intervals)
	{
		var total = TimeSpan.Zero;
		var end = DateTime.MinValue;
		foreach (var interval in intervals.OrderBy(a => a.Start))
		{
			var start = interval.Start > end ? interval.Start : end;
			if (interval.End > start)
			{
				total += interval.End - start;
				end = interval.End;
			}
		}

		return total;
	}

	private static TimeSpan Average(IEnumerable<TimeSpan> times) => TimeSpan.FromTicks((long)times.Average(a => a.Ticks));
}
