using System.Diagnostics;
using System.Net;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>
/// Runs a full server and checks the report tables directly with SQL.
/// </summary>
public class ActivityReportApiTests
{
    private const string V2 = "application/vnd.manictime.v2+json";
    /// <summary>
    /// One day at +01:00. The plus sign is sent as %2B so the query string keeps it.
    /// </summary>
    private const string Range = "fromTime=2026-12-10T00:00:00%2B01:00&toTime=2026-12-11T00:00:00%2B01:00";

    // The report follows the uploads (an update moves its hours and times, a delete removes its rows), the changes
    // since a position, and a restart that catches up with what was stored meanwhile, without duplicates.
    [Fact]
    public async Task UploadedActivitiesAreReportedAndReadBack()
    {
        using var server = new TestServer();
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run());
        var token = await server.TokenAsync("admin", "Secret-pass1");
        // The timeline starts at update key u1. Each UploadAsync must pass the current key and
        // moves it on by one.
        await SendAsync(server, token, HttpMethod.Post, "api/timelines", "{timelineKey: 'k1', name: 'Apps', timelineType: {typeName: 'ManicTime/Applications'}, " +
            "updateState: {updateKey: 'u1'}, clientEnvironment: {databaseId: 'd1'}}");
        await UploadAsync(server, token, "u1", "groups: [{id: 'g1', displayName: 'Word', key: 'winword'}], " +
            "activities: [{id: 'a1', groupId: 'g1', displayName: 'Report.docx', startTime: '2026-12-10T09:00:00+01:00', endTime: '2026-12-10T10:30:00+01:00'}]");

        // The timestamp prefixes 2-, 4-, 5- and 6- track the change count: one per group, activity
        // or deletion uploaded.
        var all = await GetCaughtUpAsync(server, token, "2-");
        Assert.Equal(("a1", "g1", "2026-12-10T09:00:00+01:00"), ((string)all["activities"]![0]!["id"], (string)all["groups"]![0]!["id"], (string)all["activities"]![0]!["startTime"]));
        // An unknown timeline key gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.SendAsync(HttpMethod.Get, "api/timelines/nope/activities?" + Range, bearer: token, accept: V2)).StatusCode);

        await UploadAsync(server, token, "u2", "activities: [{id: 'a1', groupId: 'g1', startTime: '2026-12-10T11:00:00+01:00', endTime: '2026-12-10T11:45:00+01:00'}, " +
            "{id: 'a2', groupId: 'g1', startTime: '2026-12-10T12:00:00+01:00', endTime: '2026-12-10T12:10:00+01:00'}]");
        var changed = await GetCaughtUpAsync(server, token, "4-", (string)all["timestamp"]);
        Assert.Equal(new[] { "a1", "a2" }, changed["activities"]!.Select(a => (string)a["id"]).Order());
        // a1 now runs 11:00–11:45 = 2700 s and a2 runs 12:00–12:10 = 600 s. No 09:00 or 10:00
        // hours are left.
        Assert.Equal(new[] { "11:00 2700", "12:00 600" }, await QueryAsync("select to_char(hour, 'HH24:MI') || ' ' || totalseconds from ar_applicationbyday order by hour"));
        Assert.Equal(new[] { "11:00 2", "12:00 4" }, await QueryAsync("select to_char(hour, 'HH24:MI') || ' ' || activityid from ar_activitybyhour order by hour"));

        await UploadAsync(server, token, "u3", "deletedActivityIds: ['a2']");
        Assert.Equal("a2", (string)(await GetCaughtUpAsync(server, token, "5-", (string)changed["timestamp"]))["deletedActivityIds"]!.Single());
        Assert.Equal(new[] { "11:00 2700" }, await QueryAsync("select to_char(hour, 'HH24:MI') || ' ' || totalseconds from ar_applicationbyday"));
        // After a2 is deleted, one activity row and one by-hour row remain.
        Assert.Equal(new[] { "1 1" }, await QueryAsync("select (select count(*) from ar_activity) || ' ' || (select count(*) from ar_activitybyhour)"));

        // Stored while no report is written; the next start applies it.
        await Startup.Container.Resolve<ReportService>().StopAsync(default);
        await UploadAsync(server, token, "u4", "activities: [{id: 'a3', groupId: 'g1', startTime: '2026-12-10T13:00:00+01:00', endTime: '2026-12-10T13:30:00+01:00'}]");
        server.Stop();
        Assert.True(server.Run());
        var restarted = await GetCaughtUpAsync(server, token, "6-");
        Assert.Equal(new[] { "a1", "a3" }, restarted["activities"]!.Select(a => (string)a["id"]));
        // Two rows, two distinct ids and position 6 show the restart applied a3 once and replayed
        // nothing.
        Assert.Equal(new[] { "2 2 6" }, await QueryAsync("select count(*) || ' ' || count(distinct activityid) || ' ' || (select positionsequence from ar_timeline) from ar_activity"));
    }

    // WaitForReportAsync: at once when the report holds the change, else the report as it is at the timeout.
    [Fact]
    public async Task WaitForReportReturnsAtThePositionOrAtTheTimeout()
    {
        using var server = new TestServer();
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run());
        var token = await server.TokenAsync("admin", "Secret-pass1");
        await SendAsync(server, token, HttpMethod.Post, "api/timelines", "{timelineKey: 'k1', name: 'Apps', timelineType: {typeName: 'ManicTime/Applications'}, " +
            "updateState: {updateKey: 'u1'}, clientEnvironment: {databaseId: 'd1'}}");
        await UploadAsync(server, token, "u1", "groups: [{id: 'g1', displayName: 'Word'}]");
        var timeline = await Startup.Container.Resolve<ITimelineService>().GetTimelineAsync("k1", default);
        var reports = Startup.Container.Resolve<ReportService>();

        // The change is already in the report, so it returns at once with that position.
        var report = await reports.WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(10), default);
        Assert.Equal(timeline.GetLastChangeId(), report.SubscriptionPosition);
        var watch = Stopwatch.StartNew();
        // Next() is never reached, so the call waits out the 500 ms timeout. The 450 ms bound
        // allows for timer slack.
        report = await reports.WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId().Next(), TimeSpan.FromMilliseconds(500), default);
        Assert.True(watch.ElapsedMilliseconds >= 450);
        // One change, the group, was uploaded.
        Assert.Equal(1, report.SubscriptionPosition.Sequence);
    }

    private static async Task<JToken> SendAsync(TestServer server, string token, HttpMethod method, string path, string json = null)
    {
        var response = await server.SendAsync(method, path, bearer: token, accept: V2, json: json == null ? null : TestServer.Parse(json));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return TestServer.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// "u3" gives newUpdateKey "u4". The key must be "u" followed by digits, or int.Parse throws.
    /// </summary>
    private static Task UploadAsync(TestServer server, string token, string updateKey, string body) =>
        SendAsync(server, token, HttpMethod.Post, "api/timelines/k1/activityUpdates",
            $"{{timelineKey: 'k1', currentUpdateKey: '{updateKey}', newUpdateKey: 'u{int.Parse(updateKey[1..]) + 1}', {body}}}");

    // The activities (changed after updatedAfter) once the report has caught up: the answer's timestamp starts with the given one.
    private static async Task<JToken> GetCaughtUpAsync(TestServer server, string token, string timestamp, string updatedAfter = null)
    {
        // Polls up to 51 times, 100 ms apart. It then returns the last answer anyway, so the
        // assertion shows the mismatch.
        for (var i = 0; ; i++)
        {
            var result = await SendAsync(server, token, HttpMethod.Get, "api/timelines/k1/activities?" + Range + (updatedAfter == null ? "" : "&updatedAfterTimestamp=" + updatedAfter));
            if (((string)result["timestamp"])?.StartsWith(timestamp) == true || i == 50)
            {
                return result;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Returns the first column of each row as a string. Null stays null.
    /// </summary>
    private static async Task<string[]> QueryAsync(string sql)
    {
        using var connection = await Startup.Container.Resolve<SqlActivityReportDatabase>().Database.OpenConnectionAsync(default);
        return (await connection.QueryAsync(DbQuery.Create(sql), default)).Select(a => a[0]?.ToString()).ToArray();
    }
}
