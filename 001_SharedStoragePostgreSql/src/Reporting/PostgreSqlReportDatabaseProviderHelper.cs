namespace Shared.Storage.PostgreSql.Reporting;

public static class PostgreSqlReportDatabaseProviderHelper
{
	public static string CollectTableGarbageSql(string tableName, string keyColumn) =>
		$"delete from {tableName} where ReportId = @ReportId and {keyColumn} in " +
		$"(select {keyColumn} from {tableName} where ReportId = @ReportId limit @BatchSize)";
}
