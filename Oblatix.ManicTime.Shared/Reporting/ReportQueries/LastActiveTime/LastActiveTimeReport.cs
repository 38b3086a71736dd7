/*
 * Finds each group's first and last activity times across its reports. Report ids from all groups
 * are deduplicated and queried in chunks over one connection to collect per-report first and last
 * times. Each group then takes the earliest first time and the latest last time among its reports
 * that returned a row.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

public class LastActiveTimeReport
{
	private const int MaxParameters = 500;
	private readonly SqlActivityReportDatabase _database;

	public LastActiveTimeReport(SqlActivityReportDatabase database)
	{
		_database = database;
	}

	public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken)
	{
		var times = new Dictionary<int, (DateTime? First, DateTime? Last)>();
		using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
		{
			foreach (var batch in query.Groups.SelectMany(a => a.ReportIds).Distinct().Chunk(MaxParameters))
			{
				var parameters = batch.Select((a, i) => new DbQueryParameter("R" + i, a)).ToArray();
				var rows = await connection.QueryAsync(DbQuery.Create(_database.Provider.GetFirstLastActivitiesSql(parameters.Select(a => a.Name), true), parameters),
					cancellationToken).ConfigureAwait(false);
				foreach (var row in rows)
				{
					// Column 1 is the first time and column 2 the last; either may be null.
					times[row.Get<int>(0)] = (row.Get<DateTime?>(1), row.Get<DateTime?>(2));
				}
			}
		}

		return query.Groups.Select(group =>
		{
			// Min and Max over nullable times skip nulls and return null for a group with no rows,
			// so such groups do not throw.
			var groupTimes = group.ReportIds.Where(times.ContainsKey).Select(a => times[a]).ToArray();
			return new GetLastActiveTimeGroup
			{
				GroupId = group.GroupId,
				FirstActiveTime = groupTimes.Min(a => a.First),
				LastActiveTime = groupTimes.Max(a => a.Last),
			};
		}).ToArray();
	}
}

public sealed record GetLastActiveTimeQuery(GetLastActiveTimeQueryGroup[] Groups);

public sealed record GetLastActiveTimeQueryGroup(string GroupId, int[] ReportIds);

public class GetLastActiveTimeGroup
{
	public string GroupId { get; init; }

	public DateTime? FirstActiveTime { get; init; }

	public DateTime? LastActiveTime { get; init; }
}
