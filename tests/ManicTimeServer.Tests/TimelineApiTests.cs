using System.Net;
using System.Text;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Xunit;

namespace ManicTimeServer.Tests;

public class TimelineApiTests
{
    /// <summary>
    /// Replace gives further keys. For example, Key.Replace('3', '1') is
    /// "11111111-1111-1111-1111-111111111111".
    /// </summary>
    private const string Key = "33333333-1111-1111-1111-111111111111";

    // A duplicate 409, a bad schema 422 (also on republish, which keeps the timeline), a stale or busy upload 409, another user's timeline refused;
    // a v2 body read as v2 when Accept names no version; a legacy id whose base timeline is gone is not found.
    [Fact]
    public async Task PublishUploadReadRenameAndDelete()
    {
        using var server = new TestServer();
        await server.StartAsync();
        var (admin, bob) = (await server.TokenAsync("admin", "Secret-pass1"), await server.TokenAsync("bob", "Other-pass2"));
        var v3Timeline = new JObject { ["timelineKey"] = Key.Replace('3', '1'), ["name"] = "Tags", ["schema"] = new JObject { ["name"] = "ManicTime/Tags" } };
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Post, "api/timelines", admin, 3, v3Timeline, "dev-1")).Status);
        // Publishing the same key a second time is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(server, HttpMethod.Post, "api/timelines", admin, 3, v3Timeline, "dev-1")).Status);
        v3Timeline["schema"]!["name"] = "Unknown/Schema";
        v3Timeline["timelineKey"] = Key.Replace('3', '2');
        Assert.Equal(422, (int)(await SendAsync(server, HttpMethod.Post, "api/timelines", admin, 3, v3Timeline, "dev-1")).Status);
        v3Timeline["timelineKey"] = Key.Replace('3', '1');
        v3Timeline["republish"] = true;
        // A republish with a bad schema is also refused. The listing below still holds this key,
        // so the timeline is kept.
        Assert.Equal(422, (int)(await SendAsync(server, HttpMethod.Post, "api/timelines", admin, 3, v3Timeline, "dev-1")).Status);

        var published = await SendAsync(server, HttpMethod.Post, "api/timelines", admin, 2, JObject.Parse(
            "{timelineKey: '" + Key + "', name: 'Apps', timelineType: {typeName: 'ManicTime/Applications'}, updateState: {updateKey: 'u1'}, " +
            "clientEnvironment: {databaseId: 'dev-2', deviceDisplayName: 'Desktop'}}"));
        Assert.Equal("Desktop", published.Json["deviceDisplayName"]);
        var listed = (await SendAsync(server, HttpMethod.Get, "api/timelines", admin, 3)).Json["timelines"]!.Select(a => (string)a["timelineKey"]);
        // Order() is used because the listing order is not part of what is checked.
        Assert.Equal(new[] { Key.Replace('3', '1'), Key }, listed.Order());
        // The body is sent as v2 while Accept names no version. The server must go by the body's
        // content type.
        var v2Body = new HttpRequestMessage(HttpMethod.Post, "api/timelines") { Content = new StringContent("{timelineKey: '" + Key.Replace('3', '4') +
            "', name: 'Apps', timelineType: {typeName: 'ManicTime/Applications'}, updateState: {updateKey: 'u1'}, clientEnvironment: {databaseId: 'dev-2'}}",
            Encoding.UTF8, "application/vnd.manictime.v2+json") };
        v2Body.Headers.Add("Authorization", "Bearer " + admin);
        v2Body.Headers.Add("Accept", "application/json");
        Assert.Equal(HttpStatusCode.OK, (await server.Client.SendAsync(v2Body)).StatusCode);

        var updates = "api/timelines/" + Key + "/activityUpdates";
        var upload = JObject.Parse("{timelineKey: '" + Key + "', currentUpdateKey: 'u1', newUpdateKey: 'u2', groups: [{id: 'g1', displayName: 'Word'}], " +
            "activities: [{id: 'a1', groupId: 'g1', startTime: '2026-12-10T09:00:00+01:00'}, {id: 'a2', groupId: 'g1', startTime: '2026-12-10T10:00:00+01:00'}]}");
        // Bob does not own this timeline.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server, HttpMethod.Post, updates, bob, 2, upload)).Status);
        Assert.Equal("3-", ((string)(await SendAsync(server, HttpMethod.Post, updates, admin, 2, upload)).Json["lastChangeId"])![..2]);
        Assert.Equal("u2", (await SendAsync(server, HttpMethod.Get, updates, admin, 2)).Json["updateKey"]);
        // After the first upload the update key is u2, so the same upload with currentUpdateKey u1
        // is stale.
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(server, HttpMethod.Post, updates, admin, 2, upload)).Status);
        // The lock is taken with zero wait. While it is held, an upload is a conflict. Leaving the
        // using block releases it.
        using (await Startup.Container.Resolve<TimelineLockService>().LockTimelineForUpdateAsync(Key, TimeSpan.Zero, default))
        {
            Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(server, HttpMethod.Post, updates, admin, 2, upload)).Status);
        }

        var timeline = "api/timelines/" + Key;
        await SendAsync(server, HttpMethod.Patch, timeline, admin, 2, new JObject { ["updateDeviceDisplayName"] = "Office" });
        Assert.Equal("Office", (await SendAsync(server, HttpMethod.Get, timeline, admin, 2)).Json["deviceDisplayName"]);
        var publishKey = (await Startup.Container.Resolve<ITimelineService>().GetTimelineAsync(Key, default)).PublishKey;
        await Startup.Container.Resolve<DocumentDatabase>().CreateAsync(new LegacyTimelineDto("legacy-1", "gone", publishKey), default);
        // Clearing the cache makes the server read the document just written.
        Startup.Container.Resolve<LegacyTimelineDatabase>().ClearCache();
        var legacy = SendAsync(server, HttpMethod.Get, "api/timelines/legacy-1", admin, 2);
        // The 10 s guard makes a hanging request fail the test instead of blocking it.
        Assert.Same(legacy, await Task.WhenAny(legacy, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Equal(HttpStatusCode.NotFound, (await legacy).Status);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Delete, timeline, admin, 2)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(server, HttpMethod.Get, timeline, admin, 2)).Status);
    }

    // Devices and their replacement, the stopwatch state, my timelines in the web UI, after a restart.
    [Fact]
    public async Task DevicesClientStateAndMyTimelines()
    {
        using var server = new TestServer();
        await server.StartAsync();
        var admin = await server.TokenAsync("admin", "Secret-pass1");
        var body = new JObject { ["timelineKey"] = Key, ["name"] = "Apps", ["schema"] = new JObject { ["name"] = "ManicTime/Applications" } };
        await SendAsync(server, HttpMethod.Post, "api/timelines", admin, 3, body, "dev-1");
        Assert.Equal("dev-1", (await SendAsync(server, HttpMethod.Get, "api/environments", admin, 3)).Json["environments"]![0]!["environmentId"]);
        // Posting with replaceEnvironmentId moves dev-1's timelines to dev-2, the environment of
        // this request.
        Assert.Equal("dev-2", (await SendAsync(server, HttpMethod.Post, "api/environments", admin, 3, new JObject { ["replaceEnvironmentId"] = "dev-1" }, "dev-2")).Json["environmentId"]);
        Assert.Equal("dev-2", (await SendAsync(server, HttpMethod.Get, "api/timelines", admin, 3)).Json["timelines"]![0]!["environmentId"]);

        var stopwatch = new JObject { ["stopwatchState"] = new JObject { ["tags"] = "Project", ["startTime"] = "2026-12-11T09:00:00" } };
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Post, "api/clientState", admin, 3, stopwatch, "dev-2")).Status);
        // The v2 PUT names its environment in the body's clientEnvironment, not in a header.
        stopwatch["clientEnvironment"] = new JObject { ["databaseId"] = "dev-3" };
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Put, "api/clientState", admin, 2, stopwatch)).Status);
        // User id 1 is admin, the first user added by StartAsync.
        Assert.Equal("Project", Startup.Container.Resolve<ClientStateContainer>().Get(1, "dev-3")!.StopwatchState.Tags);

        var teams = Startup.Container.Resolve<TeamDatabase>();
        await teams.SaveAsync(new Team { Name = "Team", Members = new[] { new TeamMember(1, "dev-2") } });
        var cookie = await server.CookieAsync("admin", "Secret-pass1");
        await SendAsync(server, HttpMethod.Post, "ui-api/myTimelines/renameDatabase?databaseId=dev-2&name=Laptop", cookie: cookie);
        // The rename reaches the team member asynchronously. This waits up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && (await teams.GetAllAsync())[0].Members[0].DeviceName != "Laptop"; i++)
        {
            await Task.Delay(100);
        }
        // The restart checks that the rename and the timelines survive it.
        server.Stop();
        Assert.True(server.Run());
        var databases = (await SendAsync(server, HttpMethod.Get, "ui-api/myTimelines", cookie: cookie)).Json;
        Assert.Equal(("dev-2", "Laptop", Key), ((string)databases[0]!["databaseId"], (string)databases[0]!["deviceDisplayName"], (string)databases[0]!["timelines"]![0]!["timelineKey"]));
        Assert.Equal("Laptop", (await Startup.Container.Resolve<TeamDatabase>().GetAllAsync())[0].Members[0].DeviceName);

        await SendAsync(server, HttpMethod.Post, "ui-api/myTimelines/deleteTimeline?timelineKey=" + Key, cookie: cookie);
        Assert.Empty((await SendAsync(server, HttpMethod.Get, "ui-api/myTimelines", cookie: cookie)).Json);
    }

    private static async Task<(HttpStatusCode Status, JToken Json)> SendAsync(TestServer server,
        HttpMethod method, string path, string bearer = null, int version = 0, JObject json = null, string environmentId = null, string cookie = null)
    {
        var mediaType = version == 0 ? "application/json" : $"application/vnd.manictime.v{version}+json";
        var response = await server.SendAsync(method, path, cookie, bearer, mediaType, json, environmentId);
        var content = await response.Content.ReadAsStringAsync();
        // A body that is not JSON, or is empty, gives null Json.
        return (response.StatusCode, content.StartsWith('{') || content.StartsWith('[') ? JToken.Parse(content) : null);
    }
}
