/*
 * Hands out per-name counters from documentsequence with one upsert. The first call for a name
 * inserts and returns 1. Later calls add 1 to the row and return the new value, and either branch
 * returns exactly one row.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.Sequences;

public class PostgreSqlSequence : ISqlSequence
{
	public async Task<long> GetNextValueAsync(IDatabaseConnection connection, string name, CancellationToken cancellationToken)
	{
		var rows = await connection.QueryAsync(DbQuery.Create(
				"insert into documentsequence (name, value) values (@Name, 1) " +
				"on conflict (name) do update set value = documentsequence.value + 1 " +
				"returning value",
				new DbQueryParameter("Name", name)),
			cancellationToken).ConfigureAwait(false);
		return rows[0].Get<long>(0);
	}
}
