using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

public class UsageReportTests
{
    /// <summary>
    /// The range runs Monday 11-30 to Friday 12-4 2026, so every uploaded activity falls inside it.
    /// </summary>
    private const string Range = "from=11-30-2026&to=12-4-2026";
    /// <summary>
    /// The types list is left last and open so each call appends its own: 0 for the applications
    /// and 1 for the documents, as the folder calls use them.
    /// </summary>
    private const string Usage = "ui-api/analytics/usageAll?" + Range + "&maxResultCount=10&startAt=0&types=";

    // Admin's Word (8 h on Tue 12-1): the top list, its server folder and the folder's groups, its title; bob sees none of it;
    // the answers outlive a restart.
    [Fact]
    public async Task UsageReportShowsTopGroupsAndFoldersAndOutlivesARestart()
    {
        using var server = new TestServer();
        var (admin, bob) = await server.StartAsync();
        // Only admin is put into this role; bob keeps the default and must see his own data only.
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        await server.UploadAsync("admin", "Secret-pass1", "apps", "ManicTime/Applications", Groups(("winword", "Word", "2026-12-01T09:00", "2026-12-01T17:00")));
        // Without a cookie the report answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendAsync(HttpMethod.Get, Usage + "0")).StatusCode);

        var word = (await server.GetAsync(Usage + "0", admin)).Single();
        // Word holds all 8 of the 8 hours, so its share is 1.0.
        Assert.Equal(("winword", "Word", 8.0, 1.0), ((string)word["displayKey"], (string)word["displayName"], (double)word["totalHours"], (double)word["hourPercentage"]));
        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=0&displayKey=winword&name=Word", admin);
        // Bob asks for admin's user id and still gets nothing.
        Assert.Empty(await server.GetAsync(Usage + "0&userIds=1", bob));
        // The second pass runs after a restart and must give the same answers.
        for (var run = 0; run < 2; run++)
        {
            var folders = await server.GetAsync("ui-api/analytics/usageAll/getFolders?" + Range, admin);
            Assert.True((bool)folders["categoriesDefined"]);
            Assert.Equal("Office 8", string.Join(";", folders["categories"]!.Select(a => $"{a["displayName"]} {a["totalHours"]}")));
            // The folder is asked for as "office", so the folder name matches regardless of case.
            Assert.Equal("Word", (string)(await server.GetAsync("ui-api/analytics/usageAll/getGroupsInServerFolder?folderName=office&" + Range, admin)).Single()["displayName"]);
            // "WinWord" finds the group stored as "winword", so the key matches regardless of
            // case.
            Assert.Equal("Word", (string)(await server.GetAsync("ui-api/analytics/usageSingle/getTitle?type=0&groupKeys=WinWord", admin))["title"]);
            server.Stop();
            Assert.True(server.Run());
        }
    }

    // Groups by hours with shares of the total of all types asked for; a page by startAt and maxResultCount; days of the week;
    // folder shares of the folder's hours (of the groups of the folder's types); a regular user sees its own groups only.
    [Fact]
    public async Task TopGroupsAreRankedMergedPagedAndFiltered()
    {
        using var server = new TestServer();
        var (admin, bob) = await server.StartAsync();
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        await server.UploadAsync("admin", "Secret-pass1", "apps", "ManicTime/Applications",
            Groups(("winword", "Word", "2026-12-01T09:00", "2026-12-01T15:00"), ("excel", "Excel", "2026-12-02T09:00", "2026-12-02T11:00")));
        await server.UploadAsync("admin", "Secret-pass1", "docs", "ManicTime/Documents", Groups(("plan.docx", "Plan", "2026-12-01T15:00", "2026-12-01T16:30")));
        await server.UploadAsync("bob", "Other-pass2", "bobapps", "ManicTime/Applications", Groups(("notepad", "Notepad", "2026-12-01T09:00", "2026-12-01T09:30")));

        // Admin sees every user: 6 + 2 + 1.5 + 0.5 = 10 hours over both types, so Word has 6/10 =
        // 0.6 and Plan 1.5/10 = 0.15.
        Assert.Equal(new[] { "Word 6 0.6", "Excel 2 0.2", "Plan 1.5 0.15", "Notepad 0.5 0.05" }, Rows(await server.GetAsync(Usage + "0,1", admin)));
        // With startAt=1 and maxResultCount=1 the page is the second row only.
        Assert.Equal(new[] { "Excel 2 0.2" }, Rows(await server.GetAsync(Usage.Replace("maxResultCount=10&startAt=0", "maxResultCount=1&startAt=1") + "0,1", admin)));
        // With Sunday as 0, day 3 is Wednesday 12-2, so only Excel's 2 hours count and they are
        // the whole total.
        Assert.Equal(new[] { "Excel 2 1" }, Rows(await server.GetAsync(Usage + "0&daysOfWeek=3", admin)));
        // Bob's total is only his own 0.5 hours, so his share is 1.
        Assert.Equal(new[] { "Notepad 0.5 1" }, Rows(await server.GetAsync(Usage + "0,1", bob)));

        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=0&displayKey=winword&name=Word", admin);
        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=1&displayKey=plan.docx&name=Plan", admin);
        // The folder holds 6 + 1.5 = 7.5 hours, so Word has 6/7.5 = 0.8 and Plan 1.5/7.5 = 0.2.
        Assert.Equal(new[] { "Word 6 0.8", "Plan 1.5 0.2" },
            Rows(await server.GetAsync("ui-api/analytics/usageAll/getGroupsInServerFolder?folderName=Office&" + Range, admin)));
        // Only groups put into a folder carry a non-null folderId.
        Assert.Equal("Word,Plan", string.Join(",", (await server.GetAsync(Usage + "0,1", admin)).Where(a => a["folderId"]!.Type != JTokenType.Null).Select(a => a["displayName"])));
        // Documents with the keys of applications, put into the folder, bring no application in.
        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=1&displayKey=excel&name=Excel", admin);
        // No document group has the key winword, so this adds nothing to the folder.
        await server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Office&type=1&displayKey=winword&name=Word", admin);
        Assert.Equal(new[] { "Word 6 0.8", "Plan 1.5 0.2" },
            Rows(await server.GetAsync("ui-api/analytics/usageAll/getGroupsInServerFolder?folderName=Office&" + Range, admin)));
    }

    /// <summary>
    /// The share is rounded to 3 places so that values such as 0.15 compare exactly.
    /// </summary>
    private static string[] Rows(JToken groups) =>
        groups.Select(a => $"{a["displayName"]} {a["totalHours"]} {Math.Round((double)a["hourPercentage"]!, 3)}").ToArray();

    // A group and an activity of it for each (local times at UTC+1).
    private static string Groups(params (string Key, string Name, string Start, string End)[] groups) =>
        "groups: " + new JArray(groups.Select((a, i) => new JObject { ["id"] = "g" + i, ["displayName"] = a.Name, ["key"] = a.Key })) +
        ", activities: " + new JArray(groups.Select((a, i) => new JObject
            { ["id"] = "a" + i, ["groupId"] = "g" + i, ["startTime"] = a.Start + ":00+01:00", ["endTime"] = a.End + ":00+01:00" }));
}
