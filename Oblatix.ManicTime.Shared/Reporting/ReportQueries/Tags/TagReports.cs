/*
 * Totals tagged time per tag combination across the query's reports and date range. For each
 * report it loads the in-range activities that carry a group list, keeping only the chosen
 * weekdays, and then loads those group lists. It filters by combination and billability and adds
 * each clipped activity's whole seconds under its list key. Keys ignore case, and the result keeps
 * positive totals, largest first, up to the limit.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

public class TagReports
{
	private readonly SqlActivityReportDatabase _database;

	public TagReports(SqlActivityReportDatabase database)
	{
		_database = database;
	}

	public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
	{
		var from = query.From.StartDateTime();
		var to = query.To.EndDateTime();
		var reportIds = query.Query.ReportIds.ToHashSet();
		var seconds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		var reports = (await _database.GetReportsAsync(null, cancellationToken).ConfigureAwait(false)).Where(a => reportIds.Contains(a.ReportId)).ToArray();
		using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		foreach (var report in reports)
		{
			var activities = (await _database.GetActivitiesAsync(connection, report, from, to, cancellationToken).ConfigureAwait(false))
				.Where(a => a.GroupListId != null && (query.DaysOfWeek == null || query.DaysOfWeek.Contains(a.StartTime.DateTime.DayOfWeek))).ToArray();
			var groupLists = (await _database.GetGroupListsAsync(connection, report.ReportId, activities.Select(a => a.GroupListId!.Value), cancellationToken)
				.ConfigureAwait(false)).ToDictionary(a => a.GroupListId);
			foreach (var activity in activities)
			{
				if (!groupLists.TryGetValue(activity.GroupListId!.Value, out var groupList)
					|| (query.TagCombinations != null && !query.TagCombinations.Contains(groupList.Key, StringComparer.OrdinalIgnoreCase))
					|| (query.Billable != null && (activity.IsBillable ?? groupList.IsBillable ?? false) != query.Billable))
				{
					continue;
				}

				var start = activity.StartTime.DateTime < from ? from : activity.StartTime.DateTime;
				var end = activity.EndTime.DateTime > to ? to : activity.EndTime.DateTime;
				// Seconds are truncated per activity, so 2.9 s adds 2, and a span that clipping
				// makes negative adds 0.
				seconds[groupList.Key] = seconds.GetValueOrDefault(groupList.Key) + (long)Math.Max(0, (end - start).TotalSeconds);
			}
		}

		var rows = seconds.Where(a => a.Value > 0).OrderByDescending(a => a.Value).Take(query.MaxResultCount ?? int.MaxValue).ToArray();
		return new TagReportResult(rows.Select(a => new TagReportRow(a.Key)).ToArray(), rows.Select(a => new[] { a.Value }).ToArray());
	}
}

public enum TagReportTotalBy
{
	DayAndHours,
	Week,
}

public sealed record GetTagsQuery(Date From, Date To, DayOfWeek[] DaysOfWeek, string[] TagCombinations, bool? Billable, TagReportTotalBy TotalBy,
	int? MaxResultCount, CommonReportQuery Query);

public sealed record TagReportResult(TagReportRow[] Rows, long[][] TotalSeconds);

public sealed record TagReportRow(string Key);
