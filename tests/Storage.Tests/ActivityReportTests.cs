using Autofac;
using Npgsql;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.Reporting.ActivityReport;
using Xunit;

namespace Storage.Tests;

// A fresh database (created by the updater) on the server of MANICTIME_TEST_PG, dropped at the end.
public sealed class ActivityReportTests : IDisposable
{
	/// <summary>
	/// Falls back to a local superuser when MANICTIME_TEST_PG is unset; the account must be able to
	/// create and drop databases.
	/// </summary>
	static readonly string Admin = Environment.GetEnvironmentVariable("MANICTIME_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
	/// <summary>
	/// Guid "N" text is lowercase hex, so the name stays a valid unquoted identifier for the drop
	/// statement below.
	/// </summary>
	readonly string _database = "mt_test_" + Guid.NewGuid().ToString("N")[..12];

	public void Dispose()
	{
		// Pooled connections into the test database are closed first; "with (force)" then only has
		// to end sessions held elsewhere.
		NpgsqlConnection.ClearAllPools();
		using var connection = new NpgsqlConnection(Admin);
		connection.Open();
		new NpgsqlCommand($"drop database if exists {_database} with (force)", connection).ExecuteNonQuery();
	}

	static DbQueryParameter P(string name, object value) => new(name, value);

	[Fact]
	public async Task Updater_creates_the_tables_that_the_provider_statements_use()
	{
		var settings = new GlobalAppSettings();
		settings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings().Update("activityReport.database.connectionString", new NpgsqlConnectionStringBuilder(Admin) { Database = _database }.ConnectionString)));
		var builder = new ContainerBuilder();
		builder.RegisterInstance(settings);
		new PostgreSqlActivityReportDatabaseServiceProvider().RegisterServices(builder);
		using var container = builder.Build();
		// The initializers create the database itself and its ar_ tables.
		foreach (var initializer in container.Resolve<IEnumerable<IDatabaseInitializer>>())
			await initializer.InitializeAsync(default);

		var provider = container.Resolve<ISqlActivityReportDatabaseProvider>();
		var database = ((ISqlDatabaseProvider)container.Resolve<PostgreSqlDatabaseProvider>()).GetDatabase(provider.ConnectionInfo);
		using var connection = await database.OpenConnectionAsync(default);
		// In LIKE, "\_" matches a literal underscore, so only names beginning with "ar_" are
		// counted.
		var tables = await connection.QueryAsync(DbQuery.Create("select table_name from information_schema.tables where table_name like 'ar\\_%' order by 1"), default);
		Assert.Equal(18, tables.Length);
		Assert.Contains(tables, a => a.Get<string>(0) == "ar_taglistbyyear");

		var start = new DateTime(2024, 5, 8, 9, 15, 0);
		var hour = new DateTime(2024, 5, 8, 9, 0, 0);
		var day = new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Day);
		using (var transaction = await database.StartTransactionAsync(default))
		{
			await transaction.InsertRowsAsync(provider.ActivityTable, new[] { 10, 11 }.Select(id => new DbRow(
				1, id, "Word\tdoc " + id, 3, null, null, null, true, null, start, start.AddHours(-2), start.AddMinutes(id), start.AddHours(-2).AddMinutes(id), null, null, null, id, 77, null)).ToArray(), default);
			// Only activity 10 is linked to the 9:00 hour, so the hour-filtered query returns it
			// alone.
			await transaction.InsertRowsAsync(provider.ActivityTimeTableByHour(), new[] { new DbRow(1, hour, 10) }, default);
			// 1800 s on Wednesday May 8 and 600 s on Tuesday May 7, both at 9:00, both in group 5.
			await transaction.InsertRowsAsync(provider.GroupTimeTable(day, 4), new[] { new DbRow(1, hour, 5, 1800), new DbRow(1, hour.AddDays(-1), 5, 600) }, default);
			await transaction.InsertRowsAsync(provider.CommonGroupTable, new[] { new DbRow((byte)0, "h1", "Application", "winword", "Word", "2b579a", null, null, true, "WINWORD") }, default);
			await transaction.CommitAsync(default);
		}

		var order = new ActivityReader.EnumerateActivitiesOrder(ActivityReader.EnumerateActivitiesOrderField.EndTime, ActivityReader.EnumerateActivitiesOrderDirection.Descending);
		var byHour = await connection.QueryAsync(DbQuery.Create(provider.GetActivitiesSql(new[] { "R0" }, hour, hour.AddHours(1), order),
			P("R0", 1), P("FromHour", hour), P("ToHour", hour)), default);
		Assert.Equal(("Word\tdoc 10", 77), (byHour.Single().Get<string>(2), byHour.Single().Get<int>(17)));
		var all = await connection.QueryAsync(DbQuery.Create(provider.GetActivitiesSql(new[] { "R0" }, null, null, order), P("R0", 1)), default);
		Assert.Equal(new[] { 11, 10 }, all.Select(a => a.Get<int>(1)));

		var hours = new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
		{
			[new(ActivityReportTimeGrouping.Day, "")] = new[] { Tuple.Create(P("From0", hour.AddDays(-2)), P("To0", hour.AddDays(1))) },
		};
		// Both days fall in the week starting Monday May 6: 1800 + 600 = 2400.
		var byWeek = await connection.QueryAsync(DbQuery.Create(provider.GetTotalSecondsByReportDaySql(new[] { 1 }, null, 4, hours, GroupByTime.Week, DayOfWeek.Monday, null, 0),
			hours.Values.Single()[0].Item1, hours.Values.Single()[0].Item2), default);
		Assert.Equal((new DateTime(2024, 5, 6), 2400L), (byWeek.Single().Get<DateTime>(1), byWeek.Single().Get<long>(2)));
		// Restricting to Wednesday keeps only the May 8 row, 1800 s at hour 9.
		var tagTimes = await connection.QueryAsync(DbQuery.Create(provider.GetQueryTimesSql(new[] { 1 }, provider.GetHourOfDayColumnSql(0), "Date", hours, null, null, new[] { DayOfWeek.Wednesday }, 0),
			hours.Values.Single()[0].Item1, hours.Values.Single()[0].Item2), default);
		Assert.Equal((1800L, 9.0), (tagTimes.Single().Get<long>(0), tagTimes.Single().Get<double>(2)));

		var commonIds = await connection.QueryAsync(DbQuery.Create(provider.GetCommonGroupIdsSql(new[] { "K0" }), P("ReportGroupType", (short)0), P("K0", "h1")), default);
		Assert.Equal(1, commonIds.Single().Get<int>(0));

		// Day rows before the new minimum leave the year rows of their hour and weekday, afternoon hours too.
		var year = new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Year);
		using (var transaction = await database.StartTransactionAsync(default))
		{
			await transaction.InsertRowsAsync(provider.GroupTimeTable(day, 4), new[] { new DbRow(1, hour.AddHours(5), 5, 600) }, default);
			// Third value 3 is the weekday of these year rows, matching Wednesday.
			await transaction.InsertRowsAsync(provider.GroupTimeTable(year, 4), new[] { new DbRow(1, new DateTime(2024, 1, 1, 9, 0, 0), 3, 5, 3000), new DbRow(1, new DateTime(2024, 1, 1, 14, 0, 0), 3, 5, 1000) }, default);
			await transaction.CommitAsync(default);
		}
		// Every day row is before June 1. Hour 9 loses only the Wednesday 1800 (3000 − 1800 =
		// 1200), because the Tuesday row has another weekday; hour 14 loses 600 (1000 − 600 =
		// 400).
		await connection.ExecuteAsync(DbQuery.Create(provider.UpdateReportGroupTypeByYearBeforeMinTimeSql(4), P("ReportId", 1), P("minTime", new DateTime(2024, 6, 1)), P("minTimeYear", new DateTime(2024, 1, 1))), default);
		var yearRows = await connection.QueryAsync(DbQuery.Create("select totalseconds from ar_taglistbyyear order by hour"), default);
		Assert.Equal(new[] { 1200, 400 }, yearRows.Select(a => a.Get<int>(0)));
	}
}
