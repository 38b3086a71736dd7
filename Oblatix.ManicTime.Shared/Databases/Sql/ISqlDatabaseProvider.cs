/*
 * Resolves a database from connection settings and classifies provider exceptions; the only
 * classification defined is a unique-key duplicate.
 */
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Oblatix.ManicTime.Shared.Databases.Sql;

public interface ISqlDatabaseProvider
{
	ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo);

	SqlDatabaseExceptionType? GetExceptionType(Exception ex);
}

public enum SqlDatabaseExceptionType
{
	UniqueDuplicate,
}
