using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql;

/// <summary>Where a database is: its type, the key of its connection pool, its connection string and pool settings.</summary>
public class SqlConnectionInfo
{
	public SqlConnectionInfo(string databaseType, string key, string connectionString, SqlConnectionPoolSettings connectionPool = null)
	{
		DatabaseType = databaseType;
		Key = key;
		ConnectionString = connectionString;
		ConnectionPool = connectionPool ?? new SqlConnectionPoolSettings();
	}

	public string DatabaseType { get; }

	public string Key { get; }

	public string ConnectionString { get; }

	public SqlConnectionPoolSettings ConnectionPool { get; }
}

/// <summary>The pool's limits; a null value takes the provider's default.</summary>
public class SqlConnectionPoolSettings
{
	public string Name { get; set; }

	public int? MaxConnections { get; set; }

	public TimeSpan? MaxConnectionIdleTime { get; set; }

	public TimeSpan? MaxConnectionAge { get; set; }
}

public static class DatabaseTypes
{
	/// <summary>Timelines (change logs); settings "timeline.database.*".</summary>
	public const string Core = "Core";

	/// <summary>Activity reports; settings "activityReport.database.*".</summary>
	public const string Reporting = "Reporting";

	/// <summary>Documents; settings "document.database.*".</summary>
	public const string Document = "Document";
}

public static class SqlConnectionInfoSettingsExtensions
{
	/// <summary>
	/// The connection info of a database type, from the settings "{prefix}.connectionString" and
	/// "{prefix}.connectionPool" ({"maxConnections": 20, "maxConnectionIdleTime": "00:01:00", ...}), where the prefix
	/// is "timeline.database", "activityReport.database" or "document.database". The connection string is null when unset.
	/// </summary>
	public static SqlConnectionInfo GetConnectionInfo(this IGlobalAppSettingsSnapshot snapshot, string databaseType)
	{
		var prefix = databaseType switch
		{
			DatabaseTypes.Core => "timeline.database",
			DatabaseTypes.Reporting => "activityReport.database",
			DatabaseTypes.Document => "document.database",
			_ => throw new ArgumentOutOfRangeException(nameof(databaseType), databaseType, null),
		};
		return new SqlConnectionInfo(databaseType, databaseType, snapshot.Get<string>(prefix + ".connectionString"), snapshot.Get<SqlConnectionPoolSettings>(prefix + ".connectionPool"));
	}
}
