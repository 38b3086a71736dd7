/*
 * Immutable SQL text with named parameters, built only through Create. DatabaseConnection turns
 * each parameter into a command parameter and sends a null value as DBNull.
 */
namespace Oblatix.ManicTime.Shared.Databases;

public class DbQuery
{
	private DbQuery(string sql, DbQueryParameter[] parameters)
	{
		Sql = sql;
		Parameters = parameters;
	}

	public string Sql { get; }

	public DbQueryParameter[] Parameters { get; }

	public static DbQuery Create(string sql, params DbQueryParameter[] parameters) => new(sql, parameters);
}

public class DbQueryParameter
{
	public DbQueryParameter(string name, object value)
	{
		Name = name;
		Value = value;
	}

	public string Name { get; }

	public object Value { get; }
}
