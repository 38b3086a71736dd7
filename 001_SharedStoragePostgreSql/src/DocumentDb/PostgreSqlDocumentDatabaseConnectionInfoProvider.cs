using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DocumentDb;

public class PostgreSqlDocumentDatabaseConnectionInfoProvider
{
	public PostgreSqlDocumentDatabaseConnectionInfoProvider(GlobalAppSettings appSettings)
	{
		// The documents live in the database of "document.database.connectionString"; without it, in the core database of
		// "timeline.database.connectionString", the one database that every server configures (the two share a pool then).
		var snapshot = appSettings.GetSnapshotForGlobalScope();
		var connectionInfo = snapshot.GetConnectionInfo(DatabaseTypes.Document);
		if (connectionInfo.ConnectionString == null)
		{
			connectionInfo = snapshot.GetConnectionInfo(DatabaseTypes.Core);
		}
		if (connectionInfo.ConnectionString == null)
		{
			throw new InvalidOperationException("PostgreSql connection string missing at document.database.connectionString and timeline.database.connectionString");
		}
		ConnectionInfo = connectionInfo;
	}

	public SqlConnectionInfo ConnectionInfo { get; }
}
