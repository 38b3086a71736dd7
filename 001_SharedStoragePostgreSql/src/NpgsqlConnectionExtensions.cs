/*
 * Streams rows into a PostgreSQL table with the COPY ... FROM STDIN text protocol.
 * InsertRowsUsingBulkCopyAsync writes one tab-separated, newline-terminated line per row, and
 * CreateTextValue turns each value into COPY text form.
 */
using System.IO;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.Helpers;
using Npgsql;

namespace Shared.Storage.PostgreSql;

public static class NpgsqlConnectionExtensions
{
	public static async Task InsertRowsUsingBulkCopyAsync(this NpgsqlConnection connection, DbTable table, DbRow[] rows, CancellationToken cancellationToken)
	{
		if (!rows.Any())
		{
			return;
		}

		// The column list comes from table.Columns, so each row's values must follow that column
		// order.
		var sql = $"copy {table.Name}({string.Join(",", table.Columns.Select(c => c.Name))}) from stdin";
		using (TextWriter writer = await connection.BeginTextImportAsync(sql, cancellationToken).ConfigureAwait(false))
		{
			foreach (var row in rows)
			{
				await writer.WriteAsync((string.Join("\t", row.Select(CreateTextValue)) + "\n").AsMemory(), cancellationToken).ConfigureAwait(false);
			}
			writer.Close();
		}
	}

	static string CreateTextValue(object value)
	{
		// \N is COPY's null marker, and any type not matched below throws
		// InvalidOperationException. For example, the row [1, null, "a\tb"] becomes 1, \N and
		// a\\tb joined by tabs, then a newline.
		if (value == null || value == DBNull.Value)
		{
			return "\\N";
		}

		if (value is byte || value is int || value is long)
		{
			return value.ToString();
		}

		if (value is DateTime)
		{
			return ((DateTime)value).ToString("o");
		}

		if (value is string)
		{
			return ((string)value)
				.Replace("\\", "\\\\")
				.Replace("\b", "\\b")
				.Replace("\f", "\\f")
				.Replace("\n", "\\n")
				.Replace("\r", "\\r")
				.Replace("\t", "\\t")
				.Replace("\v", "\\v");
		}

		if (value is bool)
		{
			return (bool)value ? "t" : "f";
		}

		if (value is byte[])
		{
			// COPY unescapes the doubled backslash to one, leaving the \x hex form that bytea
			// reads.
			return @"\\x" + ((byte[])value).ToHexString();
		}

		throw new InvalidOperationException("Unsupported type: " + value.GetType().Name);
	}
}
