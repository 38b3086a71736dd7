using Autofac;
using Npgsql;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Shared.Storage.PostgreSql;
using Xunit;

namespace Storage.Tests;

/// <summary>
/// Version is not serialized; it carries the computed timestamp back into the object.
/// </summary>
public class Note
{
	public int Id { get; set; }
	public string Text { get; set; }
	public string Version { get; set; }
}

// Each test gets fresh databases on the server of MANICTIME_TEST_PG (a superuser), dropped at the end.
public sealed class StorageTests : IDisposable
{
	static readonly string Admin = Environment.GetEnvironmentVariable("MANICTIME_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
	readonly string _empty = "mt_test_" + Guid.NewGuid().ToString("N")[..12];
	/// <summary>
	/// This database is never created here, so the updater has to create it.
	/// </summary>
	readonly string _missing = "mt_test_" + Guid.NewGuid().ToString("N")[..12];

	/// <summary>
	/// xUnit constructors cannot be async, hence the blocking wait; the database is created from
	/// the "postgres" maintenance database.
	/// </summary>
	public StorageTests() => Sql("postgres", $"create database {_empty}").GetAwaiter().GetResult();

	public void Dispose()
	{
		NpgsqlConnection.ClearAllPools();
		foreach (var name in new[] { _empty, _missing })
			Sql("postgres", $"drop database if exists {name} with (force)").GetAwaiter().GetResult();
	}

	/// <summary>
	/// Returns the first column of the first row, or null.
	/// </summary>
	static async Task<object> Sql(string database, string sql)
	{
		await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Admin) { Database = database }.ConnectionString);
		await connection.OpenAsync();
		return await new NpgsqlCommand(sql, connection).ExecuteScalarAsync();
	}

	// The program's path: settings, the registered provider, then every database initializer.
	static async Task<IContainer> StartAsync(string database)
	{
		var settings = new GlobalAppSettings();
		settings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings().Update("document.database.connectionString", new NpgsqlConnectionStringBuilder(Admin) { Database = database }.ConnectionString)));
		var builder = new ContainerBuilder();
		builder.RegisterInstance(settings);
		new PostgreSqlDocumentDatabaseServiceProvider().RegisterServices(builder);
		// The caller owns the container and disposes it.
		var container = builder.Build();
		foreach (var initializer in container.Resolve<IEnumerable<IDatabaseInitializer>>())
			await initializer.InitializeAsync(default);
		return container;
	}

	[Fact]
	public async Task Documents_round_trip_with_optimistic_check()
	{
		using var container = await StartAsync(_missing);
		// The timestamp counts up from a null version: null → "1" → "2".
		var configuration = DocumentConfiguration.Create<Note>().SetDocumentType("Note").SetId(a => a.Id)
			.SetComputedTimestamp(a => a.Version, v => (int.Parse(v ?? "0") + 1).ToString()).DoNotSerialize(a => a.Version)
			.SetUpdateDocumentMetadata((a, m) => { a.Id = int.Parse(m.Id); a.Version = m.Timestamp; return a; });
		var db = container.Resolve<DocumentDatabase>();
		db.Configure(configuration);

		var created = await db.CreateAsync(new Note { Text = "a" }, default);
		Assert.Equal((1, "1"), (created.Id, created.Version));
		Assert.Equal("2", (await db.UpdateAsync(new Note { Id = 1, Text = "b", Version = "1" }, default)).Version);
		// created still holds version "1", which the update above made stale.
		await Assert.ThrowsAsync<ConcurrencyException>(() => db.UpdateAsync(created, default));
		// Creating with an id that already exists is also a conflict.
		await Assert.ThrowsAsync<ConcurrencyException>(() => db.CreateAsync(new Note { Id = 1 }, default));
		var read = Assert.Single(await db.GetAsync<Note>(DocumentQuery.All, default));
		Assert.Equal(("b", "2"), (read.Text, read.Version));

		var cached = container.Resolve<DocumentDatabaseWithCachingFactory>().Create(DocumentDatabaseWithCachingConfiguration.Create(
			configuration, a => a, int.Parse, a => a, a => a.ToString(), a => a.Id, a => a.Version, a => DateTime.MinValue, TimeSpan.FromMinutes(5)));
		Assert.Equal("b", (await cached.GetSingleAsync(1, default)).Text);
		// The caching wrapper must reject the same stale version.
		await Assert.ThrowsAsync<ConcurrencyException>(() => cached.UpdateAsync(created, default));
		// read holds the current version "2", so it is accepted and returns "3".
		Assert.Equal("3", (await cached.UpdateAsync(read, default)).Version);

		Assert.Equal(1, await db.DeleteAsync<Note>(DocumentQuery.All.WithIds(new[] { "1" }), default));
		Assert.Empty(await db.GetAsync<Note>(DocumentQuery.All, default));
	}

	[Fact]
	public async Task Updaters_create_the_tables_once()
	{
		// Fingerprint of columns with types, index names and registry rows; updatedutctime makes
		// any registry rewrite show up.
		const string schema =
			"select string_agg(x, '; ' order by x) from (" +
			"select table_name || '.' || column_name || ' ' || data_type x from information_schema.columns where table_schema = 'public' " +
			"union all select indexname from pg_indexes where schemaname = 'public' " +
			"union all select name || ' ' || version || ' ' || updatedutctime from databaseregistry) t";
		using (await StartAsync(_empty)) { }
		var first = (string)await Sql(_empty, schema);
		Assert.Contains("document.content text", first);
		Assert.Contains("documentsequence.value bigint", first);
		Assert.Contains("Document 1 ", first);

		using (await StartAsync(_empty)) { }
		// A second run must leave everything unchanged, the registry time included.
		Assert.Equal(first, await Sql(_empty, schema));
	}
}
