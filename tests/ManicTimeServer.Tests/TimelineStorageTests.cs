using System.Data;
using Autofac;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeServer.Tests;

public class TimelineStorageTests
{
    // Change logs, their content and the clients' ids in PostgreSQL; duplicates and stale states refused.
    [Fact]
    public async Task ChangeLogsOutliveARestart()
    {
        using var server = new TestServer();
        Assert.True(server.Run());
        var environment = new SystemEnvironment { EnvironmentId = "device-1" };
        var group = new Change(1, ChangeType.Create, EntityTypes.Group, null, new JObject { ["displayName"] = "Word" });
        var create = CreateTimeline.MasterWithActivitiesUpdateProtocol("tl-1", 1, "Apps", ChangeLogSchemas.Application, new[] { group },
            new DeviceUpdateState("k1", null), new() { { 1, "g1" } }, null, environment);
        var service = Startup.Container.Resolve<ITimelineService>();
        var timeline = await service.CreateTimelineAsync(create, default);
        // Creating the same timeline twice is refused.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => service.CreateTimelineAsync(create, default));
        // The update is sequence 2 and names sequence 1 as its previous change.
        await service.AddLegacyTimelineChangesAsync(timeline, new[] { group with { Sequence = 2, Type = ChangeType.Update, PreviousSequence = 1 } },
            null, new DeviceUpdateState("k2", null), new() { { 2, "g1" } }, environment, default);
        // timeline still holds the state from before sequence 2, so the change is refused as
        // stale.
        await Assert.ThrowsAsync<ConcurrencyException>(() => service.SetHomeEnvironmentAsync(timeline, "device-2", false, environment, default));
        server.Stop();

        Assert.True(server.Run());
        // The restart builds a new container, so the service is resolved again.
        service = Startup.Container.Resolve<ITimelineService>();
        timeline = await service.GetTimelineAsync("tl-1", default);
        Assert.Equal(("k2", 2, "device-1"), (timeline.DeviceUpdateState.UpdateKey, timeline.GetLastChangeId().Sequence, timeline.EnvironmentId));
        Assert.Equal(2, (await service.GetEntityChangeIdsAsync("tl-1", EntityTypes.Group, new[] { "g1" }, default))["g1"]);
        Assert.Equal("g1", (await service.GetEntitySourceIdsAsync("tl-1", EntityTypes.Group, new[] { 1 }, default))[1]);

        await using var connection = new NpgsqlConnection(server.Settings.GetToken("timeline.database.connectionString").ToString());
        await connection.OpenAsync();
        // The backslash escapes the underscore, which LIKE would otherwise take as any single
        // character.
        var tables = new NpgsqlCommand("select count(*) from information_schema.tables where table_name like 'changelog\\_%'", connection);
        Assert.Equal(3L, await tables.ExecuteScalarAsync());
        await service.DeleteTimelineAsync("tl-1", "test");
        Assert.Null(await service.GetTimelineAsync("tl-1", default));
        // Deleting the timeline drops its changelog tables.
        Assert.Equal(0L, await tables.ExecuteScalarAsync());
    }
}
