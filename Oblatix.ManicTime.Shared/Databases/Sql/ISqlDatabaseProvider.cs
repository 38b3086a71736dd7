using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.Databases.Sql;

/// <summary>One kind of SQL database server.</summary>
public interface ISqlDatabaseProvider
{
	/// <summary>The database of the connection info; the same connection pool each time.</summary>
	ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo);

	/// <summary>What the exception that the database threw means; null when it is none of the known kinds.</summary>
	SqlDatabaseExceptionType? GetExceptionType(Exception ex);
}

public enum SqlDatabaseExceptionType
{
	/// <summary>A row with the same unique values exists.</summary>
	UniqueDuplicate,
}
