/*
 * Builds, for one user and a range of days, merged intervals of active computer usage and of tags,
 * and can split them into per-day second offsets. GetAsync maps the user's timelines to their
 * reports and runs one SQL query over all of those reports for the shifted range. It sorts the
 * rows into usage or tag intervals clipped to the range and merges each list.
 * UntaggedTimeReportResult then derives tagged time (usage intersected with tags) or untagged time
 * (usage minus tags). It passes any interval list to ByDate, which cuts it at shifted day
 * boundaries.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

public class UntaggedTimeReports
{
	private readonly SqlActivityReportDatabase _database;

	public UntaggedTimeReports(SqlActivityReportDatabase database)
	{
		_database = database;
	}

	public async Task<UntaggedTimeReportResult> GetAsync(GetUntaggedTimeQuery query, CancellationToken cancellationToken)
	{
		// DayStartShift is in hours and moves every day boundary: with a shift of 4, a one-day
		// range runs from 04:00 on From to 04:00 after To, and to is exclusive.
		var shift = TimeSpan.FromHours(query.DayStartShift);
		var from = query.From.StartDateTime() + shift;
		var to = query.To.StartDateTime().AddDays(1) + shift;
		// Only timelines owned by the requested user count; keying them by PublishKey lets the
		// report list below be filtered and labelled with its timeline's schema type name.
		var timelines = (await _database.TimelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.Where(a => a.OwnerId == query.UserId).ToDictionary(a => a.PublishKey);
		var reports = (await _database.GetReportsAsync(null, cancellationToken).ConfigureAwait(false))
			.Where(a => timelines.ContainsKey(a.PublishKey)).ToDictionary(a => a.ReportId, a => timelines[a.PublishKey].Schema.Type.Name);
		var computerUsage = new List<(DateTime Start, DateTime End)>();
		var tags = new List<(DateTime Start, DateTime End)>();
		// With no matching reports the query is skipped and both results are empty arrays.
		if (reports.Count > 0)
		{
			// Report ids are bound as parameters R0, R1 and so on, whose names go to the provider
			// to build the SQL.
			var parameters = reports.Keys.Select((a, i) => new DbQueryParameter("R" + i, a)).ToArray();
			using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
			// The upper hour bound is taken from the last tick before the exclusive to, while
			// FromTime and ToTime carry the exact limits.
			var rows = await connection.QueryAsync(DbQuery.Create(_database.Provider.GetActiveTimeActivitiesSql(parameters.Select(a => a.Name), from, to), parameters.Concat(new[]
			{
				new DbQueryParameter("FromHour", SqlActivityReportDatabase.ToHour(from)), new DbQueryParameter("ToHour", SqlActivityReportDatabase.ToHour(to.AddTicks(-1))),
				new DbQueryParameter("FromTime", from), new DbQueryParameter("ToTime", to),
			}).ToArray()), cancellationToken).ConfigureAwait(false);
			foreach (var row in rows.Where(a => a[0] != null))
			{
				var schema = reports[row.Get<int>(0)];
				// Columns 4 and 5 hold start and end, each clipped to [from, to), so an activity
				// that began before the range counts only from from.
				var interval = (Start: row.Get<DateTime>(4) < from ? from : row.Get<DateTime>(4), End: row.Get<DateTime>(5) > to ? to : row.Get<DateTime>(5));
				// Usage rows count unless column 3 is false, so a null there is kept; rows from
				// reports of any other schema are ignored.
				if (schema == ChangeLogSchemas.ComputerUsage.Type.Name && row.Get<bool?>(3) != false)
				{
					computerUsage.Add(interval);
				}
				else if (schema == ChangeLogSchemas.Tag.Type.Name)
				{
					tags.Add(interval);
				}
			}
		}

		// Merge leaves each list sorted and non-overlapping, which
		// GetUntaggedActiveIntervalsByDate relies on.
		return new UntaggedTimeReportResult(UntaggedTimeReportResult.Merge(computerUsage), UntaggedTimeReportResult.Merge(tags));
	}
}

public sealed record GetUntaggedTimeQuery(Date From, Date To, int DayStartShift, int UserId);

public class UntaggedTimeReportResult
{
	public UntaggedTimeReportResult((DateTime Start, DateTime End)[] computerUsage, (DateTime Start, DateTime End)[] tags)
	{
		ComputerUsage = computerUsage;
		Tags = tags;
	}

	public (DateTime Start, DateTime End)[] ComputerUsage { get; }

	public (DateTime Start, DateTime End)[] Tags { get; }

	public UntaggedTimeIntervalsByDate[] GetComputerUsageIntervalsByDate(int dayStartShift) => ByDate(ComputerUsage, dayStartShift);

	public UntaggedTimeIntervalsByDate[] GetTagIntervalsByDate(int dayStartShift) => ByDate(Tags, dayStartShift);

	/// <summary>
	/// Intersects each usage interval with every tag overlapping it; usage 09:00–12:00 and tag
	/// 11:00–13:00 yield 11:00–12:00.
	/// </summary>
	public UntaggedTimeIntervalsByDate[] GetTaggedActiveIntervalsByDate(int dayStartShift) =>
		ByDate(ComputerUsage.SelectMany(a => Tags.Where(t => t.Start < a.End && t.End > a.Start)
			.Select(t => (Start: t.Start > a.Start ? t.Start : a.Start, End: t.End < a.End ? t.End : a.End))), dayStartShift);

	/// <summary>
	/// Subtracts tags from each usage interval by walking the overlapping tags in order, which
	/// needs Tags sorted and non-overlapping.
	/// </summary>
	public UntaggedTimeIntervalsByDate[] GetUntaggedActiveIntervalsByDate(int dayStartShift) => ByDate(ComputerUsage.SelectMany(a =>
	{
		var parts = new List<(DateTime Start, DateTime End)>();
		var start = a.Start;
		foreach (var tag in Tags.Where(t => t.Start < a.End && t.End > a.Start))
		{
			// A gap before the tag is untagged, and a tag starting at or before start adds
			// nothing; usage 09:00–12:00 with tags 10:00–10:30 and 11:30–13:00 gives 09:00–10:00
			// and 10:30–11:30.
			if (tag.Start > start)
			{
				parts.Add((start, tag.Start));
			}

			start = tag.End;
		}

		// The tail after the last tag is untagged only when that tag ended inside the usage
		// interval.
		if (start < a.End)
		{
			parts.Add((start, a.End));
		}

		return parts;
	}), dayStartShift);

	/// <summary>
	/// Drops empty or reversed intervals, sorts by start and folds each into the previous one when
	/// they overlap or touch: (1,3), (2,5), (5,6), (8,9) become (1,6) and (8,9).
	/// </summary>
	public static (DateTime Start, DateTime End)[] Merge(IEnumerable<(DateTime Start, DateTime End)> intervals)
	{
		var result = new List<(DateTime Start, DateTime End)>();
		foreach (var interval in intervals.Where(a => a.End > a.Start).OrderBy(a => a.Start))
		{
			if (result.Count > 0 && interval.Start <= result[^1].End)
			{
				result[^1] = (result[^1].Start, interval.End > result[^1].End ? interval.End : result[^1].End);
			}
			else
			{
				result.Add(interval);
			}
		}

		return result.ToArray();
	}

	/// <summary>
	/// Pieces are stored as seconds from midnight of their day, so values start at the shift and
	/// can pass 86400; with shift 4, 22:00 on day D to 06:00 on D+1 becomes D: 79200–100800 and
	/// D+1: 14400–21600.
	/// </summary>
	private static UntaggedTimeIntervalsByDate[] ByDate(IEnumerable<(DateTime Start, DateTime End)> intervals, int dayStartShift)
	{
		var shift = TimeSpan.FromHours(dayStartShift);
		var parts = new List<(DateTime Day, UntaggedTimeInterval Interval)>();
		foreach (var (intervalStart, end) in intervals)
		{
			for (var start = intervalStart; start < end;)
			{
				// Subtracting the shift picks the day an instant belongs to, so 02:00 with shift 4
				// belongs to the previous date.
				var day = (start - shift).Date;
				var next = day.AddDays(1) + shift < end ? day.AddDays(1) + shift : end;
				parts.Add((day, new UntaggedTimeInterval((int)(start - day).TotalSeconds, (int)(next - day).TotalSeconds)));
				start = next;
			}
		}

		// Days come out in ascending order and each day's pieces keep input order.
		return parts.GroupBy(a => a.Day).OrderBy(a => a.Key).Select(a => new UntaggedTimeIntervalsByDate(new Date(a.Key), a.Select(p => p.Interval).ToArray())).ToArray();
	}
}

public sealed record UntaggedTimeIntervalsByDate(Date Date, UntaggedTimeInterval[] Intervals);

public sealed record UntaggedTimeInterval(int Start, int End);
