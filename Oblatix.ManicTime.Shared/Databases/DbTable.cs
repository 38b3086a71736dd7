/*
 * Describes a table by its name and typed columns, and describes a row as a read-only list of
 * values in column order.
 */
using System.Collections.ObjectModel;

namespace Oblatix.ManicTime.Shared.Databases;

public class DbTable
{
	private DbTable(string name, DbColumn[] columns)
	{
		Name = name;
		Columns = columns;
	}

	public string Name { get; }

	public DbColumn[] Columns { get; }

	public static DbTable Create(string name, params DbColumn[] columns) => new(name, columns);
}

public class DbColumn
{
	private DbColumn(string name, Type type)
	{
		Name = name;
		Type = type;
	}

	public string Name { get; }

	public Type Type { get; }

	public static DbColumn Create<T>(string name) => new(name, typeof(T));
}

public class DbRow : ReadOnlyCollection<object>
{
	public DbRow(params object[] values)
		: base(values)
	{
	}

	/// <summary>
	/// A null slot yields default(T). Otherwise the value is cast directly, so a boxed value whose
	/// type differs from T throws InvalidCastException.
	/// </summary>
	public T Get<T>(int index) => this[index] == null ? default : (T)this[index];
}
