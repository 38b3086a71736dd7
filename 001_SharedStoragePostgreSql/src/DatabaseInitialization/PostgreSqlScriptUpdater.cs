/*
 * One schema step for a single version. UpdateAsync runs the whole script as one query inside the
 * transaction the caller passes in, so a failing statement fails that step.
 */
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;

namespace Shared.Storage.PostgreSql.DatabaseInitialization;

public class PostgreSqlScriptUpdater : ISqlDatabaseVersionUpdater
{
	private readonly string _script;

	public PostgreSqlScriptUpdater(int version, string script)
	{
		Version = version;
		_script = script;
	}

	public int Version { get; }

	public Task UpdateAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken) => transaction.ExecuteAsync(DbQuery.Create(_script), cancellationToken);
}
