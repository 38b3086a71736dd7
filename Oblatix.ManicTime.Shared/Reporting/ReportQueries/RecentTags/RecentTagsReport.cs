/*
 * Lists recent tag combinations with notes for the reports behind the given publish keys, newest
 * change first. Report ids are gathered one publish key at a time, then a single query returns the
 * latest group list rows.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;

public sealed record GetRecentTagsQuery(string[] PublishKeys);

public sealed record RecentTag(string TagCombination, string Notes, int ChangeSequence);

public class RecentTagsReport
{
	private readonly SqlActivityReportDatabase _database;

	public RecentTagsReport(SqlActivityReportDatabase database)
	{
		_database = database;
	}

	public async Task<RecentTag[]> GetAsync(GetRecentTagsQuery query, CancellationToken cancellationToken)
	{
		var reportIds = new List<int>();
		foreach (var publishKey in query.PublishKeys)
		{
			reportIds.AddRange((await _database.GetReportsAsync(publishKey, cancellationToken).ConfigureAwait(false)).Select(a => a.ReportId));
		}

		// When no reports match, no query runs and an empty array is returned.
		if (reportIds.Count == 0)
		{
			return Array.Empty<RecentTag>();
		}

		var parameters = reportIds.Select((a, i) => new DbQueryParameter("R" + i, a)).ToArray();
		using var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync(DbQuery.Create(_database.Provider.GetLatestGroupListSql(parameters.Select(a => a.Name)), parameters), cancellationToken)
			.ConfigureAwait(false);
		// Rows with a null column 1 or a blank combination in column 2 are dropped before sorting
		// by change sequence.
		return rows.Where(a => a[1] != null && !string.IsNullOrWhiteSpace(a.Get<string>(2)))
			.Select(a => new RecentTag(a.Get<string>(2), a.Get<string>(3), Convert.ToInt32(a[4])))
			.OrderByDescending(a => a.ChangeSequence)
			.ToArray();
	}
}
