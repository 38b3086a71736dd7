/*
 * Runs parameterized SQL over one open DbConnection. ExecuteAsync and QueryAsync both build their
 * command through CreateCommand, which copies each query parameter and maps the runtime type of
 * its value to a DbType through the injected lookup. Disposing does not dispose the DbConnection
 * itself; it hands it to the release callback, at most once.
 */
using System.Data;
using System.Data.Common;
using Oblatix.ManicTime.Shared.Databases.Sql;

namespace Oblatix.ManicTime.Shared.Databases;

public class DatabaseConnection : IDatabaseConnection
{
	private readonly Func<Type, DbType?> _getDbType;
	/// <summary>
	/// Not readonly because Dispose swaps it to null, which makes the release happen only once.
	/// </summary>
	private Action<DbConnection> _releaseConnection;

	public DatabaseConnection(ISqlDatabase database, DbConnection connection, Func<Type, DbType?> getDbType, Action<DbConnection> releaseConnection)
	{
		Database = database;
		Connection = connection;
		_getDbType = getDbType;
		_releaseConnection = releaseConnection;
	}

	public ISqlDatabase Database { get; }

	public DbConnection Connection { get; }

	public async Task<int> ExecuteAsync(DbQuery query, CancellationToken cancellationToken)
	{
		using var command = CreateCommand(query);
		return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<DbRow[]> QueryAsync(DbQuery query, CancellationToken cancellationToken)
	{
		using var command = CreateCommand(query);
		using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		var rows = new List<DbRow>();
		while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
		{
			var values = new object[reader.FieldCount];
			reader.GetValues(values);
			// DBNull becomes null here, so DbRow.Get returns default for an SQL NULL column.
			rows.Add(new DbRow(values.Select(v => v == DBNull.Value ? null : v).ToArray()));
		}
		return rows.ToArray();
	}

	protected virtual DbCommand CreateCommand(DbQuery query)
	{
		var command = Connection.CreateCommand();
		command.CommandText = query.Sql;
		foreach (var parameter in query.Parameters)
		{
			var dbParameter = command.CreateParameter();
			dbParameter.ParameterName = parameter.Name;
			// A null value is sent as DBNull and gets no DbType, and a type the lookup maps to
			// null keeps the type the provider infers.
			dbParameter.Value = parameter.Value ?? DBNull.Value;
			if (parameter.Value != null && _getDbType(parameter.Value.GetType()) is { } dbType)
			{
				dbParameter.DbType = dbType;
			}
			command.Parameters.Add(dbParameter);
		}
		return command;
	}

	public virtual void Dispose() => Interlocked.Exchange(ref _releaseConnection, null)?.Invoke(Connection);
}
