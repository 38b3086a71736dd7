/*
 * Derives lowercase table names for a change log. A key that parses as a GUID gives its 32 hex
 * digits. Any other key gives the MD5 hash of its UTF-8 bytes, which is also 32 hex digits.
 */
using System.Security.Cryptography;
using System.Text;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs;

public static class SqlChangeLogTableNameGenerator
{
	public const string TableNamePrefix = "ChangeLog_";

	public static string GetChangeLogChangeTableName(string changeLogKey) => GetTableName(changeLogKey, "_Change");

	public static string GetChangeLogContentTableName(string changeLogKey) => GetTableName(changeLogKey, "_Content");

	public static string GetEntitySourceMapTableName(string changeLogKey) => GetTableName(changeLogKey, "_EntitySourceMap");

	private static string GetTableName(string changeLogKey, string suffix)
	{
		var hex = Guid.TryParse(changeLogKey, out var guid)
			? guid.ToString("N")
			: Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(changeLogKey))).ToLowerInvariant();
		// With the longest suffix, a name has 10 + 32 + 16 = 58 characters, under PostgreSQL's
		// 63-character identifier limit. The braced and plain forms of one GUID map to the same
		// table.
		return (TableNamePrefix + hex + suffix).ToLowerInvariant();
	}
}
