using System.Net;
using Autofac;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using SkiaSharp;
using Xunit;

namespace ManicTimeServer.Tests;

public class DayViewAndScreenshotTests
{
    private const string V2 = "application/vnd.manictime.v2+json";
    private const string V3 = "application/vnd.manictime.v3+json";
    private const string Timelines = "ui-api/analytics/timelines/";

    // The device's timelines, a day's activities in their groups, and a folder set on the group shown in the productivity lane.
    [Fact]
    public async Task DayViewShowsTheActivitiesAndTheProductivityLane()
    {
        using var server = new TestServer();
        var (cookie, _) = await server.StartAsync(bob: false);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        await SendAsync(server, HttpMethod.Post, "api/timelines", bearer: token, accept: V2, json: "{timelineKey: 'k1', name: 'Apps', " +
            "timelineType: {typeName: 'ManicTime/Applications'}, updateState: {updateKey: 'u1'}, clientEnvironment: {databaseId: 'd1', deviceDisplayName: 'Laptop'}}");
        var lastChange = (string)(await SendAsync(server, HttpMethod.Post, "api/timelines/k1/activityUpdates", bearer: token, accept: V2,
            json: "{timelineKey: 'k1', currentUpdateKey: 'u1', newUpdateKey: 'u2', groups: [{id: 'g1', displayName: 'Word', key: 'winword'}], " +
                  "activities: [{id: 'a1', groupId: 'g1', displayName: 'Report.docx', startTime: '2026-12-10T09:00:00+01:00', endTime: '2026-12-10T10:30:00+01:00'}]}"))["lastChangeId"];

        var device = (await SendAsync(server, HttpMethod.Get, Timelines + "getTimelines?timelineTypes=ManicTime/Applications", cookie))["users"]![0]!["environments"]![0]!;
        Assert.Equal(("Laptop", "k1", "Applications"), ((string)device["displayName"], (string)device["timelines"]![0]!["timelineKey"], (string)device["timelines"]![0]!["timelineTypeDisplayName"]));
        var day = await SendAsync(server, HttpMethod.Get, Timelines + "getActivities?timelineKey=k1&date=2026-12-10&lastChange=" + lastChange, cookie);
        Assert.Equal(("Word", "winword", 0), ((string)day["groups"]![0]!["displayName"], (string)day["groups"]![0]!["key"], (int)day["groups"]![0]!["reportGroupType"]));
        Assert.Equal(((string)day["groups"]![0]!["groupId"], Ms(9, 0), Ms(10, 30)), ((string)day["activities"]![0]!["groupId"], (long)day["activities"]![0]!["startTime"], (long)day["activities"]![0]!["endTime"]));
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Get, Timelines + "getActivities?timelineKey=nope&date=2026-12-10", cookie)).StatusCode);

        Assert.False((bool)await SendAsync(server, HttpMethod.Get, "ui-api/analytics/productivity/isDefined", cookie));
        await SendAsync(server, HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Productive&type=0&displayKey=winword&name=Word", cookie);
        Assert.True((bool)await SendAsync(server, HttpMethod.Get, "ui-api/analytics/productivity/isDefined", cookie));
        var lane = await SendAsync(server, HttpMethod.Get, "ui-api/analytics/productivity/getActivities?timelineKey=productivity;k1&date=2026-12-10", cookie);
        var productive = lane["activities"]!.Single();
        Assert.Equal(("Productive", "1", Ms(9, 0), Ms(10, 30)), ((string)productive["displayName"], (string)productive["groupId"], (long)productive["startTime"], (long)productive["endTime"]));
    }

    // A timeline of an outside source is read live by the reader registered under its source's name; without one the answer is empty.
    [Fact]
    public async Task ExternalSourceTimelinesAreReadByTheirPluginReader()
    {
        using var server = new TestServer();
        var (cookie, _) = await server.StartAsync(bob: false);
        var timelines = Startup.Container.Resolve<ITimelineService>();
        foreach (var source in new[] { "Test/Meetings", "Test/Unread" })
        {
            var home = new SystemEnvironment { EnvironmentId = "server" };
            await timelines.CreateTimelineAsync(CreateTimeline.External(source, null, home, 1, source, ChangeLogSchemas.Group.CreateInherited(source, new Version(1, 0, 0, 0)),
                null, home, new TimelineSource(source)), default);
        }

        var builder = new ContainerBuilder();
        builder.RegisterInstance(new MeetingReader()).Named<IExternalSourceActivityReader>("Test/Meetings");
#pragma warning disable CS0618 // Autofac 4.9.4 changes a built container so (as UpdateContainer does).
        builder.Update(Startup.Container);
#pragma warning restore CS0618

        var day = await SendAsync(server, HttpMethod.Get, Timelines + "getActivities?timelineKey=Test/Meetings&date=2026-12-10&timezoneOffsetInSeconds=3600", cookie);
        Assert.Equal(("Meetings", "#95BA89"), ((string)day["groups"]![0]!["displayName"], (string)day["groups"]![0]!["color"]));
        Assert.Equal(("Standup", "g", Ms(11, 0), Ms(11, 15)), ((string)day["activities"]![0]!["displayName"], (string)day["activities"]![0]!["groupId"],
            (long)day["activities"]![0]!["startTime"], (long)day["activities"]![0]!["endTime"]));
        Assert.Equal(HttpStatusCode.NoContent, (await server.SendAsync(HttpMethod.Get, Timelines + "getActivities?timelineKey=Test/Unread&date=2026-12-10", cookie)).StatusCode);
    }

    // A device's screenshots as the README places them: the day's list, a capture, a thumbnail, the previous and next
    // ones around a time, a deleted one (also after a restart; a user who may only view the timeline deletes none), the diagnostics,
    // deleting them all; disabled, every action answers 400.
    [Fact]
    public async Task ScreenshotsAreListedShownThumbnailedAndDeleted()
    {
        var dir = Directory.CreateTempSubdirectory("mt-shots-").FullName;
        using var server = new TestServer();
        var (cookie, bob) = await server.StartAsync();
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", cookie);
        await server.PostAsync("ui-api/generalSettings/saveDefaultRole?roleId=2", cookie);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        await SendAsync(server, HttpMethod.Post, "api/timelines", bearer: token, accept: V3, environmentId: "dev-1",
            json: "{timelineKey: 'tl-1', name: 'Apps', schema: {name: 'ManicTime/Applications'}}");
        var forDay = Timelines + "getScreenshotUrlsForDay?timelineKey=tl-1&date=2026-12-10";
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Get, forDay, cookie)).StatusCode);
        await SendAsync(server, HttpMethod.Post, $"ui-api/screenshotsSettings?screenshotsEnabled=true&path={dir}&isPathDefault=false&blurSelected=false", cookie);
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Get, forDay, cookie)).StatusCode);

        await using (var connection = new NpgsqlConnection(server.AppSettings.GetSnapshot().Get<string>("timeline.database.connectionString")))
        {
            await connection.OpenAsync();
            await new NpgsqlCommand("insert into document (documenttype, id, indexvalue, updatedutctime, content) values ('Screenshot', '1/dev-1', '1', now(), " +
                "'{\"userId\": \"1\", \"environmentId\": \"dev-1\", \"storageId\": \"s1\", \"sequence\": 3, \"screenshotTime\": \"2026-12-10T09:30:00+01:00\", " +
                "\"updatedUtcTime\": \"2026-12-10T08:30:00Z\"}')", connection).ExecuteNonQueryAsync();
        }

        var dayDir = Directory.CreateDirectory(Path.Combine(dir, "1", "s1", "2026-12-10")).FullName;
        foreach (var name in new[] { "2026-12-10_09-10-00_+0100_0_1280_1", "2026-12-10_09-20-00_+0100_0_1280_2", "2026-12-10_09-30-00_+0100_0_1280_3" })
        {
            using var bitmap = new SKBitmap(1280, 720);
            bitmap.Erase(SKColors.SteelBlue);
            using var file = File.Create(Path.Combine(dayDir, name + ".jpg"));
            bitmap.Encode(file, SKEncodedImageFormat.Jpeg, 90);
        }

        var items = (JArray)await SendAsync(server, HttpMethod.Get, forDay, cookie);
        Assert.Equal(new[] { Ms(9, 10), Ms(9, 20), Ms(9, 30) }, items.Select(a => (long)a["screenshotAt"]));
        var middle = items[1];
        var full = await server.SendAsync(HttpMethod.Get, (string)middle["fullSize"], cookie);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(dayDir, "2026-12-10_09-20-00_+0100_0_1280_2.jpg")), await full.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Get, (string)middle["thumbnail"], cookie)).StatusCode);
        await SendAsync(server, HttpMethod.Post, Timelines + "ensureThumbnail", cookie, json: "{timelineKey: 'tl-1', images: ['2026-12-10_09-20-00_+0100_0_1280_2.jpg']}");
        using (var thumbnail = SKBitmap.Decode(await (await server.SendAsync(HttpMethod.Get, (string)middle["thumbnail"], cookie)).Content.ReadAsByteArrayAsync()))
        {
            Assert.True(thumbnail.Width < 1280 && thumbnail.Height < 720);
        }

        var shot = await SendAsync(server, HttpMethod.Get, Timelines + "getScreenshotUrl?timelineKey=tl-1&screenshotTime=" + (Ms(9, 20) + 5000), cookie);
        Assert.Equal((Ms(9, 10), Ms(9, 20), Ms(9, 30)), ((long)shot["previousScreenshotAt"], (long)shot["screenshotAt"], (long)shot["nextScreenshotAt"]));
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Post, Timelines + "deleteScreenshot", bob,
            json: JObject.Parse($"{{timelineKey: 'tl-1', image: '{items[0]["fullSize"]}'}}"))).StatusCode);
        await SendAsync(server, HttpMethod.Post, Timelines + "deleteScreenshot", cookie, json: $"{{timelineKey: 'tl-1', image: '{middle["fullSize"]}?v=1'}}");
        server.Stop();
        server.Run();
        Assert.Equal(new[] { Ms(9, 10), Ms(9, 30) }, ((JArray)await SendAsync(server, HttpMethod.Get, forDay, cookie)).Select(a => (long)a["screenshotAt"]));

        var diagnostics = ((JArray)await SendAsync(server, HttpMethod.Get, "ui-api/myTimelines", cookie)).Single(a => (string)a["databaseId"] == "dev-1")["screenshotsDiagnostics"]!.Single();
        Assert.Equal(Path.Combine(dir, "1", "s1"), (string)diagnostics["dir"]);
        Assert.True((long)diagnostics["usage"] > 0);
        await SendAsync(server, HttpMethod.Post, "ui-api/myTimelines/deleteScreenshots?userId=1&databaseId=dev-1", cookie);
        Assert.False(Directory.Exists(Path.Combine(dir, "1", "s1")));
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Get, forDay, cookie)).StatusCode);

        await SendAsync(server, HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=false", cookie);
        foreach (var (method, path) in new[] { (HttpMethod.Get, forDay), (HttpMethod.Get, Timelines + "getScreenshotUrl?timelineKey=tl-1&screenshotTime=1"),
                     (HttpMethod.Get, (string)middle["fullSize"]), (HttpMethod.Post, Timelines + "ensureThumbnail") })
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(method, path, cookie, json: method == HttpMethod.Post ? JObject.Parse("{timelineKey: 'tl-1'}") : null)).StatusCode);
        }

        Directory.Delete(dir, true);
    }

    // Both names of a capture read back as they were given; other names are no capture's.
    [Fact]
    public void CaptureFileNamesReadBack()
    {
        var capturedAt = new DateTimeOffset(2026, 12, 10, 23, 59, 58, TimeSpan.FromHours(-5.5));
        var name = CaptureFileHelper.CreateFileName(capturedAt, 2, 1920, 42, true, "a_b. c");
        foreach (var fileName in new[] { name, name + CaptureFileHelper.FileExtension, name + CaptureFileHelper.ThumbnailSuffix + CaptureFileHelper.FileExtension })
        {
            Assert.True(CaptureFileHelper.TryParseFileName(fileName, out var at, out var index, out var width, out var sequence, out var keep, out var description, out var addIndex));
            Assert.Equal((capturedAt, capturedAt.Offset, 2, 1920, 42L, true, "a_b. c", true), (at, at.Offset, index, width, sequence, keep, description, addIndex));
        }

        Assert.True(CaptureFileHelper.TryParseFileName(CaptureFileHelper.CreateFileName(capturedAt, 0, 800, 1, false, null), out _, out _, out _, out _, out var notKept, out var none, out var noIndex));
        Assert.Equal((false, null, false), (notKept, none, noIndex));
        Assert.All(new[] { "notes.jpg", "2026-12-10_09-10-00_+0100_0_1280.jpg", "2026-12-10_09-10-00_+1900_0_1280_1.jpg", "2026-12-10_09-10-00_+0100_0_1280_1_x.jpg" },
            a => Assert.False(CaptureFileHelper.TryParseFileName(a, out _, out _, out _, out _, out _, out _, out _)));
    }

    private static async Task<JToken> SendAsync(TestServer server, HttpMethod method, string path, string cookie = null, string bearer = null, string accept = null,
        string json = null, string environmentId = null)
    {
        var response = await server.SendAsync(method, path, cookie, bearer, accept, json == null ? null : TestServer.Parse(json), environmentId);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {response.StatusCode} {text}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    // The web application's time: the clock time of 2026-12-10 in Unix milliseconds as if it were UTC.
    private static long Ms(int hour, int minute) => new DateTimeOffset(2026, 12, 10, hour, minute, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    private sealed class MeetingReader : IExternalSourceActivityReader
    {
        public Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, TimeSpan timezoneOffset,
            CancellationToken cancellationToken)
        {
            var start = fromLocalTime.AddHours(10) + timezoneOffset;
            var activity = new ExternalSourceActivity("m1", "g", "Standup", null, start, start.AddMinutes(15));
            return Task.FromResult(new ExternalSourceActivityReaderResult(new() { ["m1"] = activity }, new() { ["g"] = new ExternalSourceGroup("g", "Meetings", "95BA89") }));
        }
    }
}
