using System.Net;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Timelines;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>The usage report (W10): top applications, documents and sites, and hours by server folder.</summary>
public class UsageReportTests
{
    private const string V2 = "application/vnd.manictime.v2+json";
    private const string Range = "from=11-30-2026&to=12-4-2026";
    private const string Usage = "ui-api/analytics/usageAll?" + Range + "&maxResultCount=10&startAt=0&types=";

    // Admin's Word (8 h on Tue 12-1): the top list, its server folder and the folder's groups, its title; bob sees none of it;
    // the answers outlive a restart.
    [Fact]
    public async Task UsageReportShowsTopGroupsAndFoldersAndOutlivesARestart()
    {
        using var server = new TestServer();
        var (admin, bob) = await StartAsync(server);
        await UploadAsync(server, "admin", "Secret-pass1", "apps", "ManicTime/Applications", ("winword", "Word", "2026-12-01T09:00", "2026-12-01T17:00"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendAsync(HttpMethod.Get, Usage + "0")).StatusCode);

        var word = (await GetAsync(server, Usage + "0", admin)).Single();
        Assert.Equal(("winword", "Word", 8.0, 1.0), ((string)word["displayKey"], (string)word["displayName"], (double)word["totalHours"], (double)word["hourPercentage"]));
        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=0&displayKey=winword&name=Word", admin);
        Assert.Empty(await GetAsync(server, Usage + "0&userIds=1", bob));
        for (var run = 0; run < 2; run++)
        {
            var folders = await GetAsync(server, "ui-api/analytics/usageAll/getFolders?" + Range, admin);
            Assert.True((bool)folders["categoriesDefined"]);
            Assert.Equal("Office 8", string.Join(";", folders["categories"]!.Select(a => $"{a["displayName"]} {a["totalHours"]}")));
            Assert.Equal("Word", (string)(await GetAsync(server, "ui-api/analytics/usageAll/getGroupsInServerFolder?folderName=office&" + Range, admin)).Single()["displayName"]);
            Assert.Equal("Word", (string)(await GetAsync(server, "ui-api/analytics/usageSingle/getTitle?type=0&groupKeys=WinWord", admin))["title"]);
            server.Stop();
            Assert.True(server.Run());
        }
    }

    // Groups by hours with shares of the total of all types asked for; a page by startAt and maxResultCount; days of the week;
    // folder shares of the folder's hours; a regular user sees its own groups only.
    [Fact]
    public async Task TopGroupsAreRankedMergedPagedAndFiltered()
    {
        using var server = new TestServer();
        var (admin, bob) = await StartAsync(server);
        await UploadAsync(server, "admin", "Secret-pass1", "apps", "ManicTime/Applications",
            ("winword", "Word", "2026-12-01T09:00", "2026-12-01T15:00"), ("excel", "Excel", "2026-12-02T09:00", "2026-12-02T11:00"));
        await UploadAsync(server, "admin", "Secret-pass1", "docs", "ManicTime/Documents", ("plan.docx", "Plan", "2026-12-01T15:00", "2026-12-01T16:30"));
        await UploadAsync(server, "bob", "Other-pass2", "bobapps", "ManicTime/Applications", ("notepad", "Notepad", "2026-12-01T09:00", "2026-12-01T09:30"));

        Assert.Equal(new[] { "Word 6 0.6", "Excel 2 0.2", "Plan 1.5 0.15", "Notepad 0.5 0.05" }, Rows(await GetAsync(server, Usage + "0,1", admin)));
        Assert.Equal(new[] { "Excel 2 0.2" }, Rows(await GetAsync(server, Usage.Replace("maxResultCount=10&startAt=0", "maxResultCount=1&startAt=1") + "0,1", admin)));
        Assert.Equal(new[] { "Excel 2 1" }, Rows(await GetAsync(server, Usage + "0&daysOfWeek=3", admin)));
        Assert.Equal(new[] { "Notepad 0.5 1" }, Rows(await GetAsync(server, Usage + "0,1", bob)));

        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=0&displayKey=winword&name=Word", admin);
        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=1&displayKey=plan.docx&name=Plan", admin);
        Assert.Equal(new[] { "Word 6 0.8", "Plan 1.5 0.2" },
            Rows(await GetAsync(server, "ui-api/analytics/usageAll/getGroupsInServerFolder?folderName=Office&" + Range, admin)));
        Assert.Equal("Word,Plan", string.Join(",", (await GetAsync(server, Usage + "0,1", admin)).Where(a => a["folderId"]!.Type != JTokenType.Null).Select(a => a["displayName"])));
    }

    private static string[] Rows(JToken groups) =>
        groups.Select(a => $"{a["displayName"]} {a["totalHours"]} {Math.Round((double)a["hourPercentage"]!, 3)}").ToArray();

    private static async Task<(string Admin, string Bob)> StartAsync(TestServer server)
    {
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run("addadmin", "-u", "bob", "-p", "Other-pass2"));
        Assert.True(server.Run());
        var admin = await server.CookieAsync("admin", "Secret-pass1");
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin)).StatusCode);
        return (admin, await server.CookieAsync("bob", "Other-pass2"));
    }

    /// <summary>A v2 timeline with a group an activity (local times at UTC+1), once its report holds them.</summary>
    private static async Task UploadAsync(TestServer server, string user, string password, string key, string schema,
        params (string Key, string Name, string Start, string End)[] groups)
    {
        var token = (string)JObject.Parse(await (await server.TokenAsync(user, password)).Content.ReadAsStringAsync())["token"];
        var publish = JObject.Parse($"{{timelineKey: '{key}', name: 'T', timelineType: {{typeName: '{schema}'}}, updateState: {{updateKey: 'u1'}}, clientEnvironment: {{databaseId: '{key}'}}}}");
        var upload = new JObject
        {
            ["timelineKey"] = key, ["currentUpdateKey"] = "u1", ["newUpdateKey"] = "u2",
            ["groups"] = new JArray(groups.Select((a, i) => new JObject { ["id"] = "g" + i, ["displayName"] = a.Name, ["key"] = a.Key })),
            ["activities"] = new JArray(groups.Select((a, i) => new JObject
                { ["id"] = "a" + i, ["groupId"] = "g" + i, ["startTime"] = a.Start + ":00+01:00", ["endTime"] = a.End + ":00+01:00" })),
        };
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "api/timelines", bearer: token, accept: V2, json: publish)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, $"api/timelines/{key}/activityUpdates", bearer: token, accept: V2, json: upload)).StatusCode);
        var timeline = await Startup.Container.Resolve<ITimelineService>().GetTimelineAsync(key, default);
        Assert.NotNull(await Startup.Container.Resolve<ReportService>().WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(20), default));
    }

    private static async Task<JToken> GetAsync(TestServer server, string path, string cookie)
    {
        var response = await server.SendAsync(HttpMethod.Get, path, cookie);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }
}
