using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.PostgreSql;

public static class DbTypeMap
{
	private static readonly Dictionary<Type, DbType> _map = new()
	{
		[typeof(string)] = DbType.String,
		[typeof(short)] = DbType.Int16,
		[typeof(int)] = DbType.Int32,
		[typeof(long)] = DbType.Int64,
		[typeof(bool)] = DbType.Boolean,
		[typeof(decimal)] = DbType.Decimal,
		[typeof(double)] = DbType.Double,
		[typeof(float)] = DbType.Single,
		[typeof(Guid)] = DbType.Guid,
		[typeof(byte[])] = DbType.Binary,
		// timestamp (without time zone): Npgsql refuses a value of Kind Utc, so UTC times go as Kind Unspecified.
		[typeof(DateTime)] = DbType.DateTime2,
	};

	public static DbType? GetDbType(Type type) => _map.TryGetValue(Nullable.GetUnderlyingType(type) ?? type, out var dbType) ? dbType : null;
}
