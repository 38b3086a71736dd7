/*
 * Builds PostgreSQL command text for the activity report store. Each method returns a SQL string,
 * a DbQuery or a DbTable description over tables whose names start with the "Ar_" prefix. Callers
 * run the text and bind the named parameters it uses. Parameter-name lists arrive without "@",
 * which the methods add, while integer id lists, key hashes, group types and some values are
 * written straight into the text. The constructor reads the reporting connection info and builds
 * the week-bucketing templates in _weekSql, which GetDateSql fills in. The totals queries join
 * per-table branches with union all and share the report, hour-of-day and day-of-week filters
 * built by GetQueryFilters, GetHourOfDaySql and GetDayOfWeekSql.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
    /// <summary>
    /// Apart from the constructor, each member builds its text only from its arguments, TablePrefix
    /// and the table descriptions, and _weekSql is read-only. One instance can therefore produce
    /// any number of queries.
    /// </summary>
    public class PostgreSqlActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Every table name goes through this prefix, in the SQL written here and in the
        /// ActivityReportTables helpers, so changing it renames every table these queries touch.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        /// <summary>
        /// One week-bucketing template per first-day-of-week value. Each template holds {0} for the
        /// whole hours since the '1900-01-01' anchor and {1} for the day start shift, and
        /// GetDateSql fills both with string.Format.
        /// </summary>
        private readonly Dictionary<DayOfWeek, string> _weekSql;

        /// <summary>
        /// Taken from the reporting entry of the settings snapshot in the constructor, which
        /// rejects a null connection string.
        /// </summary>
        public SqlConnectionInfo ConnectionInfo { get; }

        public DbTable ActivityTable { get; }

        /// <summary>
        /// These descriptions are built from the prefix when the instance is created. The column
        /// order of GroupTable and GroupListTable also drives the select lists of GetGroupsSql and
        /// GetGroupListsSql and the set lists of UpdateGroupSql and UpdateGroupListSql.
        /// </summary>
        public DbTable TimelineSummaryTable { get; } = ActivityReportTables.TimelineSummaryTable(TablePrefix);

        public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);

        public DbTable CommonGroupListTable { get; } =
            ActivityReportTables.CommonGroupListTable(TablePrefix);

        public DbTable GroupTable { get; } = ActivityReportTables.GroupTable(TablePrefix);

        public DbTable GroupListTable { get; } = ActivityReportTables.GroupListTable(TablePrefix);

        public PostgreSqlActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            // Throwing here means no instance exists without a connection string, so the query
            // methods never have to check for one.
            var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Reporting);
            if (connectionInfo.ConnectionString == null)
            {
                throw new InvalidOperationException(
                    "Sql Server connection string missing at activityReport.database.connectionString");
            }

            ConnectionInfo = connectionInfo;
            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);

            // The offset (d + 6) % 7 * 24 is the number of hours from the anchor, a Monday, to the
            // first chosen weekday: Sunday (0) gives 144, Monday (1) gives 0, Saturday (6) gives
            // 120. The template subtracts the shift and the offset from the hour count, cuts the
            // result to whole 168-hour weeks, adds the offset back and adds that many hours to the
            // anchor. Example with Monday and shift 0: hour 200 gives 200 / 168 * 168 + 0 = 168,
            // the Monday one week after the anchor.
            _weekSql = 0.Through(7).ToDictionary(d => (DayOfWeek)d,
                d => $"('1900-01-01'::date + interval '1 hour' *({string.Format("(({{0}} - {{1}}) - {0}) / 168 * 168 + {0})", (d + 6) % 7 * 24)})");
        }

        public string GetReportsSql(bool byPublishKey)
        {
            return $"select ReportId, OwnerId, PublishKey, PositionSequence, PositionRandomValue from {TablePrefix}Timeline" +
                   (byPublishKey ? " where PublishKey = @PublishKey" : "");
        }

        public string CreateReportSql()
        {
            // Creates the timeline and its TimelineSummary row in one statement. The CTE returns
            // the generated ReportId, the second insert reuses it, and the final returning hands
            // the same id back, so both rows share the id.
            return $"with t as (insert into {TablePrefix}Timeline (OwnerId, PublishKey) values (@OwnerId, @PublishKey) returning ReportId) " +
                   $"insert into {TablePrefix}TimelineSummary (ReportId) select ReportId from t returning ReportId";
        }

        public string UpdateReportPositionSql()
        {
            return $"update {TablePrefix}Timeline set PositionSequence = @PositionSequence, PositionRandomValue = @PositionRandomValue where ReportId = @ReportId";
        }

        public string DeleteReportSql()
        {
            // Runs three deletes as one batch: group rows, then group list rows, then the timeline
            // row. Activity, hour and summary rows are not touched here. The Collect…GarbageSql
            // methods hand those tables to PostgreSqlReportDatabaseProviderHelper.
            return $"delete from {TablePrefix}Group where ReportId = @ReportId; delete from {TablePrefix}GroupList where ReportId = @ReportId; " +
                   $"delete from {TablePrefix}Timeline where ReportId = @ReportId";
        }

        public string GetActivitiesByChangeSequencesSql(IEnumerable<string> sequenceParameters)
        {
            // Bare names get "@" here, so {"s0","s1"} yields "in (@s0, @s1)". At least one name is
            // needed, since an empty list would leave "in ()".
            return
                $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                $"from {TablePrefix}Activity " +
                $" where ReportId = @ReportId and CurrentChangeSequence in ({String.Join(", ", sequenceParameters.Select(p => "@" + p))})";
        }

        public string GetGroupsSql(bool byChangeSequence, IEnumerable<string> parameters)
        {
            // The select list follows GroupTable's column order. byChangeSequence decides whether
            // the listed parameters are matched against CurrentChangeSequence or against GroupId.
            return $"select {String.Join(", ", GroupTable.Columns.Select(c => c.Name))} from {TablePrefix}Group where ReportId = @ReportId and " +
                   $"{(byChangeSequence ? "CurrentChangeSequence" : "GroupId")} in ({String.Join(", ", parameters.Select(p => "@" + p))})";
        }

        public string GetGroupListsSql(bool byChangeSequence, IEnumerable<string> parameters)
        {
            // Same shape as GetGroupsSql, reading GroupList and matching either
            // CurrentChangeSequence or GroupListId.
            return $"select {String.Join(", ", GroupListTable.Columns.Select(c => c.Name))} from {TablePrefix}GroupList where ReportId = @ReportId and " +
                   $"{(byChangeSequence ? "CurrentChangeSequence" : "GroupListId")} in ({String.Join(", ", parameters.Select(p => "@" + p))})";
        }

        public string UpdateGroupSql()
        {
            // The first two columns in GroupTable's definition are left out of the set list. Every
            // other column is assigned from a parameter of the same name, so the caller binds one
            // parameter per column plus ReportId and GroupId for the where clause.
            return $"update {TablePrefix}Group set {String.Join(", ", GroupTable.Columns.Skip(2).Select(c => $"{c.Name} = @{c.Name}"))} " +
                   "where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string DeleteGroupSql()
        {
            return $"delete from {TablePrefix}Group where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string UpdateGroupListSql()
        {
            // Same rule as UpdateGroupSql: every GroupListTable column after the first two is set
            // from its same-named parameter, keyed by ReportId and GroupListId.
            return $"update {TablePrefix}GroupList set {String.Join(", ", GroupListTable.Columns.Skip(2).Select(c => $"{c.Name} = @{c.Name}"))} " +
                   "where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteGroupListSql()
        {
            return $"delete from {TablePrefix}GroupList where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string UpdateActivitySql()
        {
            // Rewrites every listed column, including the change sequence and its random value, so
            // all of them must be bound even when one field changed. SourceId is not in the set
            // list and keeps its stored value.
            return $"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, " +
                   $"CommonGroupId = @CommonGroupId, GroupListId = @GroupListId, CommonGroupListId = @CommonGroupListId, IsActive = @IsActive, IsBillable= @IsBillable, " +
                   $"StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, " +
                   $"EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, " +
                   $"Notes = @Notes, RelatedActivityId = @RelatedActivityId, " +
                   $"CurrentChangeSequence = @CurrentChangeSequence," +
                   $"CurrentChangeRandomValue = @CurrentChangeRandomValue, " +
                   $"Other = @Other " +
                   $"where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string UpdateActivityNamesSql()
        {
            // Applies one name and billable flag to every activity in the report that shares
            // @GroupListId, rather than to a single activity.
            return $"update {TablePrefix}Activity set Name = @Name, IsBillable = @IsBillable " +
                   $"where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string UpdateActivityCommonGroupIdsSql()
        {
            // Moves every activity of @GroupId in the report to the new @CommonGroupId in one
            // statement.
            return $"update {TablePrefix}Activity set CommonGroupId = @CommonGroupId " +
                   $"where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string UpdateActivityCommonGroupListIdsSql()
        {
            // Same bulk pattern as the common group update, keyed by GroupListId and setting
            // CommonGroupListId.
            return $"update {TablePrefix}Activity set CommonGroupListId = @CommonGroupListId " +
                   $"where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteActivitySql()
        {
            return $"delete from {TablePrefix}Activity " + "where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string DeleteActivityWhereEndTimeBeforeMinTimeSql()
        {
            // Deletes activities ending at or before @minTime. The clipping update in
            // UpdateActivityWhereStartTimeBeforeMinTimeSql requires EndLocalTime > @minTime, so an
            // activity ending exactly at the cut is deleted and never clipped.
            return $"delete from {TablePrefix}Activity " + "where ReportId = @ReportId and EndLocalTime <= @minTime";
        }

        public string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql()
        {
            // Hour rows strictly before @minTime go. A row whose Hour equals @minTime stays.
            return $"delete from {TablePrefix}ActivityByHour " + "where ReportId = @ReportId and Hour < @minTime";
        }

        public string UpdateActivityWhereStartTimeBeforeMinTimeSql()
        {
            // Clips activities that straddle the cut. age(StartUtcTime, StartLocalTime) is the
            // UTC-minus-local difference, and adding it to @minTime keeps that offset. Example:
            // local start 08:00, UTC start 06:00, @minTime 10:00 gives an age of -2 hours, so
            // StartUtcTime becomes 08:00. Rows starting at or after @minTime are left as they are.
            return $"update {TablePrefix}Activity " +
                   "set StartLocalTime = @minTime, StartUtcTime = (@minTime + age(StartUtcTime, StartLocalTime)) " +
                   "where ReportId = @ReportId and StartLocalTime < @minTime and EndLocalTime > @minTime";
        }

        public string UpdateTimelineSummarySql()
        {
            // Writes all twelve summary fields at once: the all-activity start and end triples and
            // the active-only ones. Every one of them must be bound even when only one bound
            // moved.
            return $"update {TablePrefix}TimelineSummary " +
                   $"set StartActivityId = @StartActivityId, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, " +
                   $"EndActivityId = @EndActivityId, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, " +
                   $"ActiveStartActivityId = @ActiveStartActivityId, ActiveStartLocalTime = @ActiveStartLocalTime, ActiveStartUtcTime = @ActiveStartUtcTime, " +
                   $"ActiveEndActivityId = @ActiveEndActivityId, ActiveEndLocalTime = @ActiveEndLocalTime, ActiveEndUtcTime = @ActiveEndUtcTime " +
                   "where ReportId = @ReportId";
        }

        public string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType)
        {
            // Removes day-grouped time rows of this group type older than @minTime.
            // UpdateReportGroupTypeByYearBeforeMinTimeSql reads these same rows to subtract them
            // from the year table, so it has to run before this delete.
            return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType)} " +
                   "where ReportId = @ReportId and Hour < @minTime";
        }

        public string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType)
        {
            // PostgreSQL folds unquoted identifiers to lower case, so the quoted "hour" names the
            // same column that other statements write as Hour. The year table is cut at its own
            // bound, @minTimeYear.
            return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
                   "where ReportId = @ReportId and \"hour\" < @minTimeYear";
        }

        public string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType)
        {
            // Subtracts from the year-grouped table the seconds the day-grouped table holds from
            // @minTimeYear (inclusive) to @minTime (exclusive). Inner query t2 puts each day row
            // on the date of @minTimeYear while keeping its time of day, and derives a DayOfWeek
            // from the hours since the anchor. t1 sums those rows per report, hour, DayOfWeek and
            // CommonId. Year rows matching all four keys get that sum removed. Rows that reach
            // zero are deleted by DeleteGroupTimesByYearWhereTotalSecondsZeroSql.
            return $"update {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
                   $"set TotalSeconds = {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.TotalSeconds - t1.TotalSeconds " +
                   "from (select ReportId, \"hour\", DayOfWeek, CommonId, sum(TotalSeconds) TotalSeconds " +
                   "from (select ReportId, (@minTimeYear::date + \"hour\"::time)\"hour\", (floor((extract(epoch from \"hour\" - '1900-01-01'::timestamp) / 3600 + 16646280) / 24) + 1)::bigint % 7 DayOfWeek, CommonId, TotalSeconds " +
                   $"from {GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType)} " +
                   "where ReportId = @ReportId and \"hour\" < @minTime and \"hour\" >= @minTimeYear) t2 " +
                   "group by ReportId, \"hour\", DayOfWeek, CommonId) t1 " +
                   $"where {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.\"hour\" = t1.\"hour\" and " +
                   $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.CommonId = t1.CommonId and " +
                   $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.DayOfWeek = t1.DayOfWeek and " +
                   $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.ReportId = t1.ReportId";
        }

        public string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType)
        {
            // Meant to follow the subtraction above. Only rows whose total is exactly zero are
            // removed.
            return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
                   "where ReportId = @ReportId and TotalSeconds = 0";
        }

        public string CollectActivityGarbageSql()
        {
            // Hands the Activity table and its ActivityId key column to the shared helper. The
            // hour and summary variants below differ only in table and column.
            return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(TablePrefix + "Activity", "ActivityId");
        }

        public string CollectActivityByHourGarbageSql()
        {
            return
                PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                    ActivityReportTables.GetActivityTimeTableName(TablePrefix), "Hour");
        }

        public string CollectTimelineSummaryGarbageSql()
        {
            return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(TablePrefix + "TimelineSummary", "ReportId");
        }

        public string GetActivitySql()
        {
            return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                   $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                   $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                   $"from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// onlyActive counts a null IsActive as active. A StartLocalTime field gives the earliest
        /// start, with the lowest ActivityId breaking ties. Any other field gives the latest end,
        /// with the highest ActivityId first. limit 1 returns at most one row.
        /// </summary>
        public string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order)
        {
            return
                $"select ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, IsActive " +
                $"from {TablePrefix}Activity " +
                $"where ReportId = @ReportId {(onlyActive ? "and (IsActive = true or IsActive is null) " : "")}" +
                $"{(order.Field == ActivityField.StartLocalTime ? "order by StartLocalTime, ActivityId " : "order by EndLocalTime desc, ActivityId desc ")}limit 1";
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime,
                                       ActivityReader.EnumerateActivitiesOrder order = null)
        {
            // Short ranges go through the per-hour table. A span of 10 days or less, measured as
            // an absolute difference so swapped bounds count too, selects the distinct report and
            // activity pairs with an hour between @FromHour and @ToHour and joins them to
            // Activity. Example: a 3-day range takes this path, while a 30-day or open-ended range
            // does not. The left join yields a row for each pair, with null activity columns when
            // no Activity row matches.
            if (fromTime != null && toTime != null && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10))
            {
                return
                    $"select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, " +
                    $"a.IsBillable, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, " +
                    $"a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other " +
                    $"from ( " +
                    $"    select distinct ReportId, ActivityId " +
                    $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                    $"    where ah.ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                    $"        and ah.Hour between @FromHour and @ToHour " +
                    $") ah " +
                    $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
                    $"{(order != null ? $"order by {(order.Field == ActivityReader.EnumerateActivitiesOrderField.StartTime ? "StartLocalTime" : "EndLocalTime")}{(order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Ascending ? "" : " desc")}" : string.Empty)}";
            }

            // Long or open ranges scan Activity with an overlap test. Each side is added only when
            // its bound is given, so this path binds @ToTime and @FromTime instead of the hour
            // names. An activity that only touches a bound, such as one ending exactly at
            // @FromTime, is excluded. With a null order, row order is left to the database.
            // Otherwise Ascending sorts by the chosen local time, and any other direction adds
            // desc.
            return
                $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                $"from {TablePrefix}Activity " +
                $" where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                $"{(toTime != null ? $"and StartLocalTime < @ToTime " : string.Empty)}" +
                $"{(fromTime != null ? $"and EndLocalTime > @FromTime " : string.Empty)}" +
                $"{(order != null ? $"order by {(order.Field == ActivityReader.EnumerateActivitiesOrderField.StartTime ? "StartLocalTime" : "EndLocalTime")}{(order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Ascending ? "" : " desc")}" : string.Empty)}";
        }

        public string GetLastCreatedActivitiesSql()
        {
            // Returns up to @ActivityCount rows of the report with the highest ActivityId values,
            // highest first.
            return
                $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                $"from {TablePrefix}Activity where ReportId = @ReportId order by ActivityId desc limit @ActivityCount";
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            return
                $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                $"from {TablePrefix}Activity " +
                $" where ReportId = @ReportId and ActivityId in ({String.Join(", ", activityIdParameters.Select(p => "@" + p))})";
        }

        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return
                $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                $"from {TablePrefix}Activity " +
                $" where ReportId = @ReportId and GroupId in ({String.Join(", ", groupIdParameters.Select(p => "@" + p))})";
        }

        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            return
                $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, " +
                $"IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other " +
                $"from {TablePrefix}Activity " +
                $" where ReportId = @ReportId and GroupListId in ({String.Join(", ", groupListIdParameters.Select(p => "@" + p))})";
        }

        public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            // Same 10-day switch as GetActivitiesSql, but both bounds are always present, so the
            // overlap branch always carries @ToTime and @FromTime. Only name, group list, active
            // flag and local times are selected, with no ordering.
            if (toTime.Subtract(fromTime).Duration() <= TimeSpan.FromDays(10))
            {
                return
                    $"select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime " +
                    $"from ( " +
                    $"    select distinct ReportId, ActivityId " +
                    $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                    $"    where ah.ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                    $"        and ah.Hour between @FromHour and @ToHour " +
                    $") ah " +
                    $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }

            return
                $"select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime " +
                $"from {TablePrefix}Activity " +
                $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                $"and StartLocalTime < @ToTime " +
                $"and EndLocalTime > @FromTime";
        }

        public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            // Same path choice and overlap rules as GetActivitiesSql. Both local and UTC times are
            // returned with the group ids and active flag, unordered.
            if (fromTime != null && toTime != null && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10))
            {
                return
                    $"select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime " +
                    $"from ( " +
                    $"    select distinct ReportId, ActivityId " +
                    $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                    $"    where ah.ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                    $"        and ah.Hour between @FromHour and @ToHour " +
                    $") ah " +
                    $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }

            return
                $"select ReportId, GroupId, CommonGroupId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime " +
                $"from {TablePrefix}Activity " +
                $" where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                $"{(toTime != null ? $"and StartLocalTime < @ToTime " : string.Empty)}" +
                $"{(fromTime != null ? $"and EndLocalTime > @FromTime " : string.Empty)}";
        }

        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            // Reads the stored bounds from TimelineSummary instead of scanning Activity.
            // onlyActive picks the Active pair. Both branches return ReportId and two times, under
            // column names that differ by branch.
            if (onlyActive)
                return $"select ReportId, ActiveStartLocalTime, ActiveEndLocalTime from {TablePrefix}TimelineSummary " +
                       $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) ";
            return $"select ReportId, StartLocalTime, EndLocalTime from {TablePrefix}TimelineSummary " +
                   $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) ";
        }

        public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            // A null commonIdParameters drops the tag test entirely. Otherwise inverse turns it
            // into not in, keeping activities whose CommonGroupListId is outside the list.
            // Example: {"c1"} with inverse gives "and CommonGroupListId not  in (@c1)".
            var tagQuery = commonIdParameters != null
                ? $"and CommonGroupListId {(inverse ? "not " : "")} in ({string.Join(",", commonIdParameters.Select(p => "@" + p))}) "
                : String.Empty;
            // Aggregated per report, so a report with no matching activity returns no row instead
            // of null bounds.
            return
                $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime " +
                $"from {TablePrefix}Activity " +
                $"where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                tagQuery +
                $"group by ReportId";
        }

        public string GetTimelineSummarySql()
        {
            return $"select ReportId, StartActivityId, StartLocalTime, StartUtcTime, EndActivityId, EndLocalTime, EndUtcTime, " +
                   $"ActiveStartActivityId, ActiveStartLocalTime, ActiveStartUtcTime, ActiveEndActivityId, ActiveEndLocalTime, ActiveEndUtcTime " +
                   $"from {TablePrefix}TimelineSummary where ReportId = @ReportId";
        }

        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            // Grouping by Name and Notes as well as GroupListId means one group list can appear
            // once per distinct name and notes pair, each with the highest change sequence seen
            // for that pair.
            return
                $"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange " +
                $"from {TablePrefix}Activity where ReportId in ({String.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                $"group by ReportId, GroupListId, Name, Notes";
        }

        public string GetUsedGroupListIdsSql()
        {
            return "select distinct GroupListId from " + TablePrefix + "Activity " + " where ReportId = @ReportId ";
        }

        public DbTable ActivityTimeTableByHour()
        {
            // Returns a fresh description built from the prefix on each call.
            return ActivityReportTables.ActivityTimeTable(TablePrefix);
        }

        public string DeleteActivityTimeByHourSql(int? queryIndex)
        {
            // queryIndex is appended to every parameter name so several deletes can share one
            // command: 3 gives @ReportId3, @Hour3 and @ActivityId3. A null queryIndex leaves the
            // names plain, because interpolating a null int? writes nothing.
            return $"delete from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} " +
                   $"where " +
                   $"ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} and " +
                   $"ActivityId = @ActivityId{queryIndex}";
        }

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            // Maps key hashes to CommonId within one @ReportGroupType. Hashes with no row return
            // nothing, which tells the caller they are new.
            return
                $"select CommonId, KeyHash from {TablePrefix}CommonGroup where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        public string UpdateCommonGroupSql(int? queryIndex)
        {
            // Uses the same queryIndex suffix scheme as DeleteActivityTimeByHourSql. Every
            // descriptive column is rewritten for the row with @CommonId{queryIndex}.
            return
                $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
                $"GroupType = @GroupType{queryIndex}, Key = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
                $"Icon16 = @Icon16{queryIndex}, Icon32 = @Icon32{queryIndex}, IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
                $"where CommonId = @CommonId{queryIndex}";
        }

        public string CollectCommonGroupGarbageSql()
        {
            // Removes common groups that no Group row still refers to. The left join on
            // ReportGroupType and KeyHash leaves gtg.ReportGroupType null only for unmatched rows.
            // Matching goes by type and hash, not by CommonId.
            return
                $"delete from {TablePrefix}CommonGroup where CommonId in (" +
                $"select dg.CommonId from {TablePrefix}CommonGroup dg left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                $"where gtg.ReportGroupType is null)";
        }

        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            // Same lookup as GetCommonGroupIdsSql, against CommonGroupList.
            return
                $"select CommonId, KeyHash from {TablePrefix}CommonGroupList where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        public string GetCommonGroupListIdMapSql()
        {
            return $"select CommonId, GroupListId from {TablePrefix}GroupList where ReportId = @ReportId ";
        }

        public string GetGroupListUsageCountSql()
        {
            // Counts activities per GroupListId in one report. Group lists with no activities
            // produce no row.
            return $"select GroupListId, count(*) from {TablePrefix}Activity where ReportId = @ReportId group by GroupListId";
        }

        public string GetCommonGroupListUsageTimeSummarySql()
        {
            // For each CommonId, returns the latest Hour and the summed seconds from the
            // day-grouped tag list table of one report.
            return $"select CommonId, max(Hour), sum(TotalSeconds) from {TablePrefix}TagListByDay where ReportId = @ReportId group by CommonId";
        }

        public string UpdateCommonGroupListSql()
        {
            // Unlike UpdateCommonGroupSql, takes no queryIndex, so one statement per command.
            return
                $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey " +
                $" where CommonId = @CommonId";
        }

        public string CollectCommonGroupListGarbageSql()
        {
            // Same anti-join as CollectCommonGroupGarbageSql, checked against GroupList rows.
            return
                $"delete from {TablePrefix}CommonGroupList where CommonId in (" +
                $"select dgl.CommonId from {TablePrefix}CommonGroupList dgl left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                $"where gtgl.ReportGroupType is null)";
        }

        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
                                       IEnumerable<string> hourParameters)
        {
            // The DayOfWeek column and its "and @DayOfWeek = DayOfWeek" test are added only when
            // the rule's table has that column, so @DayOfWeek is bound only then. With the column,
            // the select list reads "Hour, CommonId, TotalSeconds, DayOfWeek".
            return $"select Hour, CommonId, TotalSeconds" +
                   $"{GetDayOfWeekColumn(timeTableRule)} " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
                   $"and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))})";
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // A self-join that pairs, for the same report and hour (and day of week when present),
            // a row of @OldCommonId with a row of @NewCommonId, returning both totals. These are
            // the hours where moving the old rows onto the new id with MoveGroupTimesSql would
            // leave two rows with the same keys.
            return $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds" +
                   $"{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
                   $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour " +
                   $"{GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
                   $"where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
                                            int totalSeconds, int reportId, DateTime hour, int? dayOfWeek,
                                            int commonId)
        {
            // Unlike the other statements, every value is written in as a literal. The hour uses
            // the invariant culture and a fixed "yyyy-MM-dd HH:mm:ss" pattern, so the text does
            // not depend on the thread's culture. The day-of-week test comes from the dayOfWeek
            // argument, not the rule: 2 adds "and DayOfWeek = 2", and null adds nothing.
            return DbQuery.Create(
                $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"set TotalSeconds = {totalSeconds} " +
                $"where ReportId = {reportId} and  " +
                $"Hour = '{hour.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}' {GetDayOfWeekCondition(dayOfWeek)} and " +
                $"CommonId = {commonId}");
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
        {
            // With a day-of-week column the test becomes "and @DayOfWeek{queryIndex} = DayOfWeek",
            // matching the suffix on the other names. For example, 5 gives @ReportId5, @Hour5,
            // @DayOfWeek5 and @CommonId5.
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex?.ToString())} and " +
                   $"CommonId = @CommonId{queryIndex}";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Clears every hour of one CommonId in the table chosen by the rule and group type.
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
                                          IEnumerable<string> hourParameters)
        {
            // The hour names get "@" and are joined with commas. When present, the day-of-week
            // test uses one @DayOfWeek for all listed hours.
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId and " +
                   $"Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))}) {GetDayOfWeekCondition(timeTableRule, "@")} and " +
                   $"CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType,
                                        byte newReportGroupType)
        {
            // Copies the old group type's rows into the new type's table, writing @NewCommonId in
            // place of the CommonId. Both names use the same rule's grouping, so DayOfWeek is
            // copied only when that rule has it. The source rows remain.
            return $"insert into " +
                   $"{GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
                   $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
                   $"where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // An in-place move within one table, unlike CopyGroupTimesSql, which crosses group
            // types.
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Passes the group time table with Hour as the column to the shared garbage helper.
            return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            // A row matches when its UpperKey is like any of the parameters. Where any wildcards
            // sit depends on the values the caller binds.
            return
                $"select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable" +
                $" from {TablePrefix}CommonGroupList " +
                $"where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => "UpperKey like @" + p))})";
        }

        public string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            // For each CommonId, the inner query finds the highest ReportId among the user's
            // timelines whose group list row points at it and whose common list matches the type
            // and key filter. The outer join then returns that report's own copy of key, name,
            // colour and billable flag. Example: CommonId 7 used in the user's reports 3 and 9
            // yields report 9's row.
            return $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.Key, gl.Name, gl.Color, gl.IsBillable " +
                   $"from {TablePrefix}GroupList gl " +
                   $"join (" +
                   $"  select gl.CommonId, max(gl.ReportId) ReportId" +
                   $"  from {TablePrefix}GroupList gl " +
                   $"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
                   $"  join {TablePrefix}CommonGroupList cgl on gl.CommonId = cgl.CommonId" +
                   $"  where t.OwnerId = @UserId and cgl.ReportGroupType = @ReportGroupType " +
                   $"  and ({string.Join(" or ", keyStartParameters.Select(p => $"cgl.UpperKey like @" + p))}) " +
                   $"  group by gl.CommonId" +
                   $") t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            // The ids are written in as integers, not parameters. An empty sequence would leave
            // "in ()".
            return
                $"select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable" +
                $" from {TablePrefix}CommonGroupList where CommonId in ({String.Join(", ", commonIds)})";
        }

        public string GetUserCommonGroupListSql(IEnumerable<int> commonIds)
        {
            // Same latest-report-per-CommonId pattern as the key-based overload, filtering by the
            // given ids without a group type test.
            return $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.Key, gl.Name, gl.Color, gl.IsBillable " +
                   $"from {TablePrefix}GroupList gl " +
                   $"join (" +
                   $"  select gl.CommonId, max(gl.ReportId) ReportId" +
                   $"  from {TablePrefix}GroupList gl " +
                   $"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
                   $"  where t.OwnerId = @UserId and gl.CommonId in ({String.Join(", ", commonIds)}) " +
                   $"  group by gl.CommonId" +
                   $") t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        public string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn,
                                       Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
                                       int[] commonIds,
                                       int[] hoursOfDay, DayOfWeek[] daysOfWeek, int dayStartShift)
        {
            // Sums over a union all with one branch per hourQueryByTable entry, each reading that
            // key's TagListBy{TimeGrouping} table. Report and CommonId filters are applied once in
            // the outer query, and the result is grouped by CommonId plus groupByColumn.
            var builder = new StringBuilder();
            // groupByColumn must name something the branches produce, normally the alias in
            // selectColumn, because the outer query groups on it. Example: selectColumn
            // "date_part(...) Date" with groupByColumn "Date" groups by "CommonId, Date".
            var selectGroupColumns = String.IsNullOrEmpty(groupByColumn) ? "CommonId" : "CommonId, " + groupByColumn;

            builder.AppendLine($"select sum(TotalSeconds) TotalSeconds, {selectGroupColumns}");
            builder.AppendLine($"from (");
            // The flag places union all only between branches, never before the first.
            var first = true;
            foreach (var kv in hourQueryByTable)
            {
                if (first)
                    first = false;
                else
                    builder.AppendLine($"union all");
                // The key's HourSign text is written directly in front of TotalSeconds, so the
                // outer sum adds each branch's rows with the sign that text gives.
                builder.AppendLine($"select ReportId, CommonId, {kv.Key.HourSign}TotalSeconds");
                if (!String.IsNullOrEmpty(selectColumn))
                    builder.Append($", {selectColumn}");
                // This method writes " where " itself, which is why GetHourConditions is called
                // with false here, while the group-time builders below pass true and write no
                // where of their own.
                builder.AppendLine($" from {TablePrefix}TagListBy{kv.Key.TimeGrouping} where ");

                // Null filters are dropped, and each remaining one is wrapped in parentheses
                // before the and join, so an or inside one cannot spread to the others. The
                // hour-of-day test reads Hour as stored, while the day-of-week test uses the
                // shifted hour.
                var hourQuery = HourConditionBuilder.GetHourConditions(kv.Value, false);
                var hourOfDayQuery = GetHourOfDaySql(hoursOfDay);
                var daysOfWeekConditions = GetDayOfWeekSql(daysOfWeek, dayStartShift);
                builder.AppendLine(String.Join(" and ",
                                               new[] { hourQuery, hourOfDayQuery, daysOfWeekConditions }.Where(f => f != null)
                                                                                                        .Select(f => "(" + f + ")")));
            }

            // The union is aliased t and filtered by report ids written as integers. A null
            // commonIds keeps every CommonId.
            builder.AppendLine($") t where ReportId in ({String.Join(",", reportIds)})");
            if (commonIds != null)
                builder.AppendLine($" and CommonId in ({String.Join(",", commonIds)})");
            builder.AppendLine($"group by {selectGroupColumns}");

            return builder.ToString();
        }

        private string GetShiftedDateSql(string hourColumn, int dayStartShift)
        {
            // Moves a timestamp back by dayStartShift hours, so hours before the day start count
            // toward the previous day. Example: shift 4 gives "(Hour + interval '-4 hours')",
            // putting 03:00 on the previous date. Shift -2 gives "interval '2 hours'".
            return $"({hourColumn} + interval '{-dayStartShift} hours')";
        }

        public string GetHourOfDayColumnSql(int dayStartShift)
        {
            // Hour of day after the shift, aliased Date. With shift 4, an Hour of 05:00 yields 1.
            return $"date_part('hour', {GetShiftedDateSql("Hour", dayStartShift)}) Date";
        }

        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            // Null means no hour filter. The method then returns null, which every caller removes
            // before joining conditions.
            if (hoursOfDay == null) return null;
            return $"(date_part('hour', Hour) in ({string.Join(",", hoursOfDay)}))";
        }

        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int dayStartShift)
        {
            if (daysOfWeek == null) return null;
            // PostgreSQL's dow counts Sunday as 0 through Saturday as 6, the same numbering as
            // DayOfWeek, so the enum values are written as plain integers. Example: Monday and
            // Friday with shift 4 give "extract(dow from (Hour + interval '-4 hours')) in (1,5)".
            return $"extract(dow from {GetShiftedDateSql("Hour", dayStartShift)}) in ({string.Join(",", daysOfWeek.Cast<int>())})";
        }

        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int dayStartShift)
        {
            // Day, Month and Year truncate the shifted hour. Week fills the _weekSql template for
            // firstDayOfWeek with the whole hours since the anchor and the shift. Any other
            // dateType throws ArgumentOutOfRangeException.
            switch (dateType)
            {
                case GroupByTime.Day:
                    return $"date_trunc('day',{GetShiftedDateSql(hourColumn, dayStartShift)})";
                case GroupByTime.Week:
                    // The ::integer cast makes {0} an integer, so the template's division by 168
                    // is integer division and cuts to whole weeks.
                    return string.Format(_weekSql[firstDayOfWeek], $"(extract(epoch from ({hourColumn}-'1900-01-01'::date))/3600)::integer",
                                         dayStartShift);
                case GroupByTime.Month:
                    return $"date_trunc('Month',{GetShiftedDateSql(hourColumn, dayStartShift)})";
                case GroupByTime.Year:
                    return $"date_trunc('Year',{GetShiftedDateSql(hourColumn, dayStartShift)})";
                default:
                    throw new ArgumentOutOfRangeException("dateType");
            }
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            // Key hashes are written in as single-quoted literals and the group type as a number,
            // so no parameters are bound.
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
                   $"where KeyHash in ({String.Join(", ", keyHashBatch.Select(h => $"'{h}'"))}) " +
                   $"and ReportGroupType = {reportGroupType}";
        }

        public string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            // Applies the latest-report-per-CommonId pattern to the user's Group rows, limited to
            // the given hashes and group type.
            return
                $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.Key, g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable " +
                $"from {TablePrefix}Group g " +
                $"join (" +
                $"  select g.CommonId, max(g.ReportId) ReportId" +
                $"  from {TablePrefix}Group g " +
                $"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
                $"  where t.OwnerId = @UserId and g.KeyHash in ({String.Join(", ", keyHashBatch.Select(h => $"'{h}'"))}) " +
                $"  and ReportGroupType = {reportGroupType}" +
                $"  group by g.CommonId" +
                $") t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        public string GetTotalHoursSql(int[] reportIds, byte reportGroupType,
                                       Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
                                       DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            // One union all branch per table key, each selecting signed TotalSeconds from that
            // grouping's group-time table for reportGroupType. The outer filter then applies the
            // report, day-of-week and hour-of-day tests to every branch's rows at once.
            var builder = new StringBuilder();
            builder.AppendLine($"select sum(TotalSeconds) TotalSeconds from (");
            var first = true;
            foreach (var kv in hourQueryByTable)
            {
                if (first)
                    first = false;
                else
                    builder.AppendLine($"union all");
                builder.AppendLine($"select ReportId, Hour, {kv.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(kv.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(kv.Value, true));
            }

            builder.AppendLine($") t where ");

            builder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));

            return builder.ToString();
        }

        public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount,
                                      Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            // Uses the same branches as GetTotalHoursSql but keeps CommonId, sums per id and sorts
            // by descending total. A null maxResultCount returns every group, otherwise limit caps
            // the rows. Ties keep database order.
            var builder = new StringBuilder();
            builder.AppendLine($"select CommonId, sum(TotalSeconds) TotalSeconds from (");
            var first = true;
            foreach (var kv in hourQueryByTable)
            {
                if (first)
                    first = false;
                else
                    builder.AppendLine($"union all");
                builder.AppendLine($"select ReportId, Hour, CommonId, {kv.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(kv.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(kv.Value, true));
            }

            builder.AppendLine($") t where ");
            builder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));
            builder.AppendLine("group by CommonId");
            builder.AppendLine("order by TotalSeconds desc");
            if (maxResultCount != null)
                builder.AppendLine($"limit {maxResultCount}");

            return builder.ToString();
        }

        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int dayStartShift)
        {
            // The report test is always present and the other two only when their arrays are
            // non-null. For example, reports {4,9}, Monday, no hours and shift 0 give "(ReportId
            // in (4,9)) and (extract(dow from (Hour + interval '0 hours')) in (1))".
            return String.Join(" and ",
                               new[]
                               {
                                   $"ReportId in ({String.Join(",", reportIds)})", GetDayOfWeekSql(daysOfWeek, dayStartShift),
                                   GetHourOfDaySql(hoursOfDay)
                               }.Where(f => f != null)
                                .Select(f => "(" + f + ")"));
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            // The ids are written in as integers. An empty sequence would leave "in ()".
            return $"select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32,IsBillable from {TablePrefix}CommonGroup " +
                   $"where CommonId in ({String.Join(", ", commonIds)})";
        }

        public string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds)
        {
            // Applies the latest-report-per-CommonId pattern to the user's Group rows for the
            // given ids.
            return $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.Key, g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable " +
                   $"from {TablePrefix}Group g " +
                   $"join (" +
                   $"  select g.CommonId, max(g.ReportId) ReportId" +
                   $"  from {TablePrefix}Group g " +
                   $"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
                   $"  where t.OwnerId = @UserId and g.CommonId in ({String.Join(", ", commonIds)}) " +
                   $"  group by g.CommonId" +
                   $") t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            // All group-time table names go through here, so the prefix, grouping and group type
            // are combined the same way in every query.
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        public string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var builder = new StringBuilder();
            builder.AppendLine(
                $"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroup ");
            // Each type becomes "ReportGroupType = t and KeyHash in (...)", and these are joined
            // with or. Since and binds tighter than or in SQL, each hash list stays tied to its
            // own type. Example: {1: {"a"}, 2: {"b","c"}} gives "ReportGroupType = 1 and KeyHash
            // in ('a') or ReportGroupType = 2 and KeyHash in ('b','c')". At least one entry is
            // needed.
            builder.AppendLine(
                $"where {String.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh + "'").ToArray())})"))}");
            return builder.ToString();
        }

        public string GetGroupReportUserCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            // The or clause is wrapped in parentheses where it is used, so the OwnerId test
            // applies to every type's pair and not only to the first.
            var orClause =
                String.Join(" or ", keyHashesByGroupType.Select(
                    x =>
                        $"g.ReportGroupType = {x.Key} and g.KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh + "'").ToArray())})"));
            return
                $"select g.CommonId, g.ReportGroupType, g.KeyHash from {TablePrefix}Group g " +
                $"join (" +
                $"  select g.CommonId, max(g.ReportId) ReportId" +
                $"  from {TablePrefix}Group g " +
                $"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
                $"  where t.OwnerId = @UserId and ({orClause}) " +
                $"  group by g.CommonId" +
                $") t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        public string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var builder = new StringBuilder();
            builder.AppendLine(
                $"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroupList ");
            // Same per-type or clause as GetGroupReportCommonGroupSql, against CommonGroupList.
            builder.AppendLine(
                $"where {String.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh + "'").ToArray())})"))}");
            return builder.ToString();
        }

        public string GetGroupReportUserCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            // Parenthesised at use, as in GetGroupReportUserCommonGroupSql, so @UserId filters
            // every type's pair.
            var orClause =
                 String.Join(" or ", keyHashesByGroupType.Select(
                                     x =>
                                         $"gl.ReportGroupType = {x.Key} and gl.KeyHash in ({string.Join(",", x.Value.Select(kh => "'" + kh + "'").ToArray())})"));
            return
                $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash from {TablePrefix}GroupList gl " +
                $"join (" +
                $"  select gl.CommonId, max(gl.ReportId) ReportId" +
                $"  from {TablePrefix}GroupList gl " +
                $"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
                $"  where t.OwnerId = @UserId and ({orClause}) " +
                $"  group by gl.CommonId" +
                $") t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
                                                    byte reportGroupType,
                                                    Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            // Per-report totals: the same union as GetTotalHoursSql, with an optional CommonId
            // filter added to the outer where and grouping by ReportId. Each report with matching
            // rows gets one total.
            var builder = new StringBuilder();
            builder.AppendLine($"select ReportId, sum(TotalSeconds) TotalSeconds");
            builder.AppendLine("from (");
            var first = true;
            foreach (var kv in hourQueryByTable)
            {
                if (first)
                    first = false;
                else
                    builder.AppendLine($"union all");
                builder.AppendLine($"select ReportId, Hour, CommonId, {kv.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(kv.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(kv.Value, true));
            }
            builder.AppendLine($") t where ");
            var queryFilters = new[]
                               {
                                   $"ReportId in ({String.Join(",", reportIds)})",
                                   commonIds == null ? null : $"CommonId in ({String.Join(",", commonIds)})",
                                   GetDayOfWeekSql(daysOfWeek, dayStartShift),
                                   GetHourOfDaySql(hoursOfDay)
                               };
            builder.AppendLine(String.Join(" and ",
                                           queryFilters.Where(f => f != null)
                                                       .Select(f => "(" + f + ")")));
            builder.AppendLine("group by ReportId");

            return builder.ToString();
        }

        public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType,
                                                     Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
                                                         hourQueryByTable)
        {
            // Totals per report and hour, with no day-of-week or hour-of-day filter. Rows of one
            // hour from different tables add together, each signed by its HourSign.
            var builder = new StringBuilder();
            builder.AppendLine($"select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            builder.AppendLine("from (");
            var first = true;
            foreach (var kv in hourQueryByTable)
            {
                if (first)
                    first = false;
                else
                    builder.AppendLine($"union all");
                builder.AppendLine($"select ReportId, Hour, CommonId, {kv.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(kv.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(kv.Value, true));
            }
            builder.AppendLine($") t where ");
            var queryFilters = new[]
                               {
                                   $"ReportId in ({String.Join(",", reportIds)})",
                                   commonIds == null ? null : $"CommonId in ({String.Join(",", commonIds)})"
                               };
            builder.AppendLine(String.Join(" and ",
                                           queryFilters.Where(f => f != null)
                                                       .Select(f => "(" + f + ")")));
            builder.AppendLine("group by ReportId, Hour");

            return builder.ToString();
        }

        public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
                                                    byte reportGroupType,
                                                    Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
                                                        hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int dayStartShift)
        {
            var builder = new StringBuilder();
            builder.AppendLine("select CommonId, \"Day\", sum(TotalSeconds) TotalSeconds");
            builder.AppendLine("from (");
            var first = true;
            foreach (var kv in hourQueryByTable)
            {
                if (first)
                    first = false;
                else
                    builder.AppendLine($"union all");
                // Each branch computes the "Day" bucket from Hour with GetDateSql and also keeps
                // Hour, because the outer hour-of-day filter tests it. "Day" is quoted so
                // PostgreSQL keeps its case. The outer query groups by CommonId and bucket across
                // all listed reports, not per report, and applies no day-of-week filter.
                builder.AppendLine(
                    $"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, dayStartShift)} \"Day\", {kv.Key.HourSign}TotalSeconds, Hour");
                builder.AppendLine($"from {GetGroupTimeTableName(kv.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(kv.Value, true));
            }

            builder.AppendLine($") t where ");
            var queryFilters = new[]
                               {
                                   $"ReportId in ({String.Join(",", reportIds)})",
                                   commonIds == null ? null : $"CommonId in ({String.Join(",", commonIds)})",
                                   GetHourOfDaySql(hoursOfDay)
                               };
            builder.AppendLine(String.Join(" and ",
                                           queryFilters.Where(f => f != null)
                                                       .Select(f => "(" + f + ")")));

            builder.AppendLine("group by CommonId, \"Day\"");

            return builder.ToString();
        }

        public string GetUsedReportIdsSql()
        {
            // Lists every report that has at least one row in the per-hour activity table.
            return $"select distinct ReportId from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)}";
        }

        string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            // The prefix lets a join name one side: "gto." gives ", gto.DayOfWeek". Without the
            // column the result is empty, so callers can append it unconditionally.
            return timeTableRule.ContainsDayOfWeekColumn ? $", {columnPrefix}DayOfWeek" : "";
        }

        string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1,
                                     string columnPrefix2 = "",
                                     string columnPostfix1 = "")
        {
            // ("@") gives "and @DayOfWeek = DayOfWeek". ("gto.", "gtn.") gives "and gto.DayOfWeek
            // = gtn.DayOfWeek". ("@", "", "5") gives "and @DayOfWeek5 = DayOfWeek". The result is
            // empty when the table has no DayOfWeek column.
            return timeTableRule.ContainsDayOfWeekColumn
                ? $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek"
                : "";
        }

        string GetDayOfWeekCondition(int? dayOfWeek)
        {
            // Writes the day number as a literal. A null day adds no condition.
            return dayOfWeek != null ? $"and DayOfWeek = {dayOfWeek}" : "";
        }
    }
}
