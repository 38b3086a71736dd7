using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Searching;

public sealed record ActivitySearcherQuery(string[] TimelineKeys, DateTime From, DateTime? To, string Filter, ActivityReader.EnumerateActivitiesOrder Order);

/// <summary>
/// Searches the activities of several timelines in one query across their reports.
/// </summary>
public class ActivitySearcher
{
	private readonly SqlActivityReportDatabase _database;
	private readonly ITimelineService _timelineService;

	public ActivitySearcher(SqlActivityReportDatabase database, ITimelineService timelineService)
	{
		_database = database;
		_timelineService = timelineService;
	}

	public async IAsyncEnumerable<ActivityReportActivity> SearchAsync(ActivitySearcherQuery query,
		[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// Timeline keys with no matching timeline are ignored.
		var publishKeys = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.Where(a => query.TimelineKeys.Contains(a.TimelineKey)).Select(a => a.PublishKey).ToHashSet();
		// Reports that have never been updated are left out. With none left, no query runs.
		var reports = (await _database.GetReportsAsync(null, cancellationToken).ConfigureAwait(false))
			.Where(a => publishKeys.Contains(a.PublishKey) && a.SubscriptionPosition != null).ToArray();
		if (reports.Length == 0)
		{
			yield break;
		}

		// One parameter per report, not chunked, so the count grows with the number of reports.
		var parameters = reports.Select((a, i) => new DbQueryParameter("R" + i, a.ReportId)).ToList();
		parameters.Add(new DbQueryParameter("FromTime", query.From));
		parameters.Add(new DbQueryParameter("FromHour", SqlActivityReportDatabase.ToHour(query.From)));
		if (query.To != null)
		{
			parameters.Add(new DbQueryParameter("ToTime", query.To.Value));
			parameters.Add(new DbQueryParameter("ToHour", SqlActivityReportDatabase.ToHour(query.To.Value.AddTicks(-1))));
		}

		var sql = _database.Provider.GetActivitiesSql(reports.Select((_, i) => "R" + i), query.From, query.To, query.Order);
		DbRow[] rows;
		// The connection is closed before the first yield, so a slow consumer does not hold it.
		// All rows stay in memory.
		using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
		{
			rows = await connection.QueryAsync(DbQuery.Create(sql, parameters.ToArray()), cancellationToken).ConfigureAwait(false);
		}

		var publishKeyByReportId = reports.ToDictionary(a => a.ReportId, a => a.PublishKey);
		foreach (var row in rows.Where(a => a[0] != null))
		{
			var activity = SqlActivityReportDatabase.ReadActivity(row, publishKeyByReportId[row.Get<int>(0)]);
			// Filters by end time (after From, at most To), unlike GetActivitiesAsync, which also
			// tests start time. The name filter is a case-insensitive substring. A null name
			// matches only when there is no filter.
			if (activity.EndTime.DateTime > query.From && (query.To == null || activity.EndTime.DateTime <= query.To)
			    && (string.IsNullOrEmpty(query.Filter) || (activity.Name ?? "").Contains(query.Filter, StringComparison.OrdinalIgnoreCase)))
			{
				yield return activity;
			}
		}
	}
}
