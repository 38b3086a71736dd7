namespace Shared.Storage.PostgreSql.Reporting;

public static class PostgreSqlReportDatabaseProviderHelper
{
	/// <summary>
	/// Deletes a batch of the rows of a report that is gone (@ReportId): those with at most @BatchSize values of the key
	/// column. Run until it deletes no row.
	/// </summary>
	public static string CollectTableGarbageSql(string tableName, string keyColumn) =>
		$"delete from {tableName} where ReportId = @ReportId and {keyColumn} in " +
		$"(select {keyColumn} from {tableName} where ReportId = @ReportId limit @BatchSize)";
}
