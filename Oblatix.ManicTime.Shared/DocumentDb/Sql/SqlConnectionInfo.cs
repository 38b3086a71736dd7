/*
 * Connection settings for one SQL database, plus a lookup of those settings from app settings by
 * database type, which picks the settings key prefix.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql;

public class SqlConnectionInfo
{
	public SqlConnectionInfo(string databaseType, string key, string connectionString, SqlConnectionPoolSettings connectionPool = null)
	{
		DatabaseType = databaseType;
		Key = key;
		ConnectionString = connectionString;
		// A missing pool section becomes an all-null settings object, so ConnectionPool is never
		// null.
		ConnectionPool = connectionPool ?? new SqlConnectionPoolSettings();
	}

	public string DatabaseType { get; }

	public string Key { get; }

	public string ConnectionString { get; }

	public SqlConnectionPoolSettings ConnectionPool { get; }
}

public class SqlConnectionPoolSettings
{
	public string Name { get; set; }

	public int? MaxConnections { get; set; }

	public TimeSpan? MaxConnectionIdleTime { get; set; }

	public TimeSpan? MaxConnectionAge { get; set; }
}

public static class DatabaseTypes
{
	public const string Core = "Core";

	public const string Reporting = "Reporting";

	public const string Document = "Document";
}

public static class SqlConnectionInfoSettingsExtensions
{
	public static SqlConnectionInfo GetConnectionInfo(this IGlobalAppSettingsSnapshot snapshot, string databaseType)
	{
		// Each type maps to its own prefix; Reporting, for example, reads
		// activityReport.database.connectionString and activityReport.database.connectionPool. An
		// unknown type throws ArgumentOutOfRangeException.
		var prefix = databaseType switch
		{
			DatabaseTypes.Core => "timeline.database",
			DatabaseTypes.Reporting => "activityReport.database",
			DatabaseTypes.Document => "document.database",
			_ => throw new ArgumentOutOfRangeException(nameof(databaseType), databaseType, null),
		};
		// The database type is also used as the key.
		return new SqlConnectionInfo(databaseType, databaseType, snapshot.Get<string>(prefix + ".connectionString"), snapshot.Get<SqlConnectionPoolSettings>(prefix + ".connectionPool"));
	}
}
