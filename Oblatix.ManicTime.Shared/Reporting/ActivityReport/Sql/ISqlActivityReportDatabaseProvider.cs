using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// Builds SQL text and table definitions for the activity report store. Running the statements and
/// binding their parameters is left to the caller.
/// </summary>
public interface ISqlActivityReportDatabaseProvider
{
	SqlConnectionInfo ConnectionInfo { get; }

	DbTable ActivityTable { get; }

	DbTable TimelineSummaryTable { get; }

	DbTable CommonGroupTable { get; }

	DbTable CommonGroupListTable { get; }

	DbTable GroupTable { get; }

	DbTable GroupListTable { get; }

	string GetReportsSql(bool byPublishKey);

	string CreateReportSql();

	string UpdateReportPositionSql();

	string DeleteReportSql();

	/// <summary>
	/// The string lists are parameter names placed into the SQL; the caller binds one value to each
	/// name.
	/// </summary>
	string GetActivitiesByChangeSequencesSql(IEnumerable<string> sequenceParameters);

	string GetGroupsSql(bool byChangeSequence, IEnumerable<string> parameters);

	string GetGroupListsSql(bool byChangeSequence, IEnumerable<string> parameters);

	string UpdateGroupSql();

	string DeleteGroupSql();

	string UpdateGroupListSql();

	string DeleteGroupListSql();

	string UpdateActivitySql();

	string UpdateActivityNamesSql();

	string UpdateActivityCommonGroupIdsSql();

	string UpdateActivityCommonGroupListIdsSql();

	string DeleteActivitySql();

	string DeleteActivityWhereEndTimeBeforeMinTimeSql();

	string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql();

	string UpdateActivityWhereStartTimeBeforeMinTimeSql();

	string UpdateTimelineSummarySql();

	string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType);

	string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType);

	string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType);

	string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType);

	string CollectActivityGarbageSql();

	string CollectActivityByHourGarbageSql();

	string CollectTimelineSummaryGarbageSql();

	string GetActivitySql();

	string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order);

	string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, Reporting.ActivityReader.EnumerateActivitiesOrder order = null);

	/// <summary>
	/// The SQL uses parameters named ReportId and ActivityCount, as SqlActivityReader binds them.
	/// </summary>
	string GetLastCreatedActivitiesSql();

	string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);

	string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters);

	string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters);

	string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);

	string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);

	string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive);

	string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse);

	string GetTimelineSummarySql();

	string GetLatestGroupListSql(IEnumerable<string> reportIdParameters);

	string GetUsedGroupListIdsSql();

	DbTable ActivityTimeTableByHour();

	string DeleteActivityTimeByHourSql(int? queryIndex);

	string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);

	string UpdateCommonGroupSql(int? queryIndex);

	string CollectCommonGroupGarbageSql();

	string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);

	string GetCommonGroupListIdMapSql();

	string GetGroupListUsageCountSql();

	string GetCommonGroupListUsageTimeSummarySql();

	string UpdateCommonGroupListSql();

	string CollectCommonGroupListGarbageSql();

	DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

	string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);

	string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

	/// <summary>
	/// Unlike the others, this returns a DbQuery carrying both the SQL and its values.
	/// </summary>
	DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);

	string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex);

	string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

	string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);

	string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);

	string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

	string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

	string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);

	string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters);

	/// <summary>
	/// The int overloads take the ids themselves rather than parameter names.
	/// </summary>
	string GetCommonGroupListSql(IEnumerable<int> commonIds);

	string GetUserCommonGroupListSql(IEnumerable<int> commonIds);

	string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int dayStartShift);

	string GetHourOfDayColumnSql(int dayStartShift);

	string GetHourOfDaySql(int[] hoursOfDay);

	string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int dayStartShift);

	string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int dayStartShift);

	string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);

	string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);

	string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);

	string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);

	string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);

	string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds);

	string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);

	string GetGroupReportUserCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);

	string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);

	string GetGroupReportUserCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);

	string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift);

	string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);

	string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int dayStartShift);

	string GetUsedReportIdsSql();
}
