/*
 * Makes sure a PostgreSQL database exists before its schema updates run. Create pairs the
 * configured connection string with a non-pooled database taken from the shared
 * PostgreSqlDatabaseProvider, and Database exposes that database. CreateDatabaseIfNotExistsAsync
 * first opens the target database and stops if that works. Only the missing-database error falls
 * through to a second connection, to the postgres maintenance database, where the database is
 * created.
 */
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Logging;
using Npgsql;

namespace Shared.Storage.PostgreSql.DatabaseInitialization;

public class PostgreSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
{
	private readonly PostgreSqlDatabaseProvider _databaseProvider;

	public PostgreSqlDatabaseUpdateProviderFactory(PostgreSqlDatabaseProvider databaseProvider)
	{
		_databaseProvider = databaseProvider;
	}

	public ISqlDatabaseUpdateProvider Create(SqlConnectionInfo connectionInfo) => new UpdateProvider(connectionInfo.ConnectionString, _databaseProvider.GetNonConnectionPooledDatabase(connectionInfo));

	private class UpdateProvider : ISqlDatabaseUpdateProvider
	{
		private readonly string _connectionString;

		public UpdateProvider(string connectionString, ISqlDatabase database)
		{
			_connectionString = connectionString;
			Database = database;
		}

		public ISqlDatabase Database { get; }

		public async Task CreateDatabaseIfNotExistsAsync(CancellationToken cancellationToken)
		{
			try
			{
				await using var connection = new NpgsqlConnection(_connectionString);
				await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
				// Opening succeeded, so the database exists. Any error other than the
				// missing-catalog code propagates to the caller.
				return;
			}
			catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.InvalidCatalogName)
			{
			}

			var builder = new NpgsqlConnectionStringBuilder(_connectionString);
			var name = builder.Database;
			// The target name is read first because this connection must point at the default
			// postgres maintenance database; a database cannot be created from a connection to
			// itself.
			builder.Database = "postgres";
			await using var adminConnection = new NpgsqlConnection(builder.ConnectionString);
			await adminConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
			// The name is wrapped in double quotes with any inner quotes doubled, so a name like
			// a"b becomes "a""b". Quoting also keeps the name's letter case, which an unquoted
			// identifier would fold to lowercase.
			await using var command = new NpgsqlCommand($"create database \"{name.Replace("\"", "\"\"")}\"", adminConnection);
			try
			{
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				ApplicationLog.WriteInfo($"Created database {name}.");
			}
			catch (PostgresException e) when (e.SqlState is PostgresErrorCodes.DuplicateDatabase or PostgresErrorCodes.UniqueViolation)
			{
				// Another server created it meanwhile (at the same time, the catalog's unique index says so).
			}
		}
	}
}
