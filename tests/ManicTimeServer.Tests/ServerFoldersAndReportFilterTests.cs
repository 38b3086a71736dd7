using System.Net;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Teams;
using Xunit;

namespace ManicTimeServer.Tests;

public class ServerFoldersAndReportFilterTests
{
    private const string Folders = "ui-api/analytics/serverFolders/";
    /// <summary>
    /// One hour in the Word group, key winword, on 12-10.
    /// </summary>
    private const string Word = "groups: [{id: 'g1', displayName: 'Word', key: 'winword'}], " +
        "activities: [{id: 'a1', groupId: 'g1', startTime: '2026-12-10T09:00:00+01:00', endTime: '2026-12-10T10:00:00+01:00'}]";

    // A folder holds (schema, key hash) pairs, a group in one folder at most; rename survives a restart; clear, delete, defaults.
    [Fact]
    public async Task ServerFoldersAreSetRenamedClearedAndDeleted()
    {
        using var server = Start("admin");
        var cookie = await server.CookieAsync("admin", "Secret-pass1");
        await SendAsync(server, cookie, Folders + "setServerFolder?folderName=Research&type=0&displayKey=winword&name=Word");
        // The same key in another case still yields a single group, hashed from "winword".
        await SendAsync(server, cookie, Folders + "setServerFolder?folderName=Research&type=0&displayKey=WinWord&name=Word");
        await SendAsync(server, cookie, Folders + "setServerFolder?folderName=Research&type=2&displayKey=example.com&name=Example");
        // Type 2 keys are documents. Setting one in Productive takes it out of Research, since a
        // group belongs to one folder at most.
        await SendAsync(server, cookie, Folders + "setServerFolder?folderName=Productive&type=2&displayKey=example.com&name=Example");
        var categories = Startup.Container.Resolve<ICategoryDatabase>();
        // Folder names are matched regardless of case.
        var word = Assert.Single(await categories.GetCategoryGroupsAsync("research", default));
        Assert.Equal(new CategoryGroupKey("ManicTime/Applications", ReportHelper.CreateKeyHash("winword")), word.CategoryGroupKey);
        Assert.Equal("ManicTime/Documents", Assert.Single(await categories.GetCategoryGroupsAsync("Productive", default)).CategoryGroupKey.SchemaName);
        Assert.Equal("Research", (string)(await SendAsync(server, cookie, Folders + "getSingle?displayKey=research", HttpMethod.Get))["name"]);

        await SendAsync(server, cookie, Folders + "updateServerFolder?displayKey=Research&newName=Study");
        server.Stop();
        Assert.True(server.Run());
        // The rename was stored: the restart keeps the folder order with Study last.
        Assert.Equal(new[] { "Unproductive", "Productive", "Study" }, Names(await SendAsync(server, cookie, Folders + "getAll", HttpMethod.Get)));
        Assert.Equal(word.CategoryGroupKey, Assert.Single(await categories.GetCategoryGroupsAsync("Study", default)).CategoryGroupKey);

        await SendAsync(server, cookie, Folders + "clearServerFolder?type=0&displayKey=winword");
        Assert.Empty(await categories.GetCategoryGroupsAsync("Study", default));
        await SendAsync(server, cookie, Folders + "deleteServerFolder?displayKey=Study");
        Assert.Equal(new[] { "Unproductive", "Productive" }, Names(await SendAsync(server, cookie, Folders + "getAll", HttpMethod.Get)));
        // The defaults include Neutral, which getAll does not list here.
        Assert.Equal(new[] { "Unproductive", "Neutral", "Productive" }, Names(await SendAsync(server, cookie, Folders + "getDefaults", HttpMethod.Get)));
    }

    // The single tags at the level after the start tags, labels left out, a longer tag that starts the same (or
    // matches it as a pattern) not taken.
    [Fact]
    public async Task TagPickerGivesTheTagsAfterTheStartTags()
    {
        using var server = Start("admin");
        var cookie = await server.CookieAsync("admin", "Secret-pass1");
        await server.UploadAsync("admin", "Secret-pass1", "t1", "ManicTime/Tags", "groupLists: [{id: 'l1', displayName: 'Project A, Client B'}, " +
            "{id: 'l2', displayName: 'Project AB, Other, :billable'}, {id: 'l3', displayName: 'Project A, Client C'}, {id: 'l4', displayName: '100%, x'}, {id: 'l5', displayName: '1000, y'}], " +
            "activities: [{id: 'a1', groupListId: 'l1', startTime: '2026-12-10T09:00:00+01:00', endTime: '2026-12-10T10:00:00+01:00'}]", "Laptop");

        async Task<string[]> TagsAsync(string query) =>
            ((JArray)(await SendAsync(server, cookie, "ui-api/analytics/tagPicker/get?" + query, HttpMethod.Get))["tags"]).Select(a => (string)a["name"]).ToArray();
        // The filter ignores case; both tags sit at the first level.
        Assert.Equal(new[] { "Project A", "Project AB" }, await TagsAsync("startTags=&sortAscending=true&filter=proj"));
        // Start tags ignore case, and tags under the longer "Project AB" are not taken; this list
        // is sorted descending.
        Assert.Equal(new[] { "Client C", "Client B" }, await TagsAsync("startTags=project%20a&sortAscending=false"));
        // The :billable label is left out.
        Assert.Equal(new[] { "Other" }, await TagsAsync("startTags=Project%20AB&sortAscending=true"));
        // No tag follows the last level, so the list is empty.
        Assert.Empty(await TagsAsync("startTags=Project%20AB,%20Other&sortAscending=true"));
        // "100%" matches as a literal and does not pick up "1000".
        Assert.Equal(new[] { "x" }, await TagsAsync("startTags=100%25&sortAscending=true"));
        Assert.Equal(new[] { "Client B" }, await TagsAsync("startTags=Project%20A&sortAscending=true&filter=client%20b"));
    }

    // An administrator sees every user with a report (and the devices of one with several), a team reader its team's users
    // and itself, a regular user only itself; a regular user may not change folders.
    [Fact]
    public async Task UserTeamIsScopedByRoleAndTeam()
    {
        using var server = Start("admin", "bob", "carol");
        await server.UploadAsync("admin", "Secret-pass1", "k1", "ManicTime/Applications", Word, "Laptop");
        await server.UploadAsync("admin", "Secret-pass1", "k2", "ManicTime/Applications", Word, "Desktop");
        await server.UploadAsync("bob", "Secret-pass1", "k3", "ManicTime/Applications", Word, "Bob's PC");
        await server.UploadAsync("carol", "Secret-pass1", "k4", "ManicTime/Applications", Word, "Carol's PC");
        // Member 3 is carol, the third user made.
        var team = await Startup.Container.Resolve<TeamDatabase>().SaveAsync(new Team { Name = "Sales", Members = new[] { new TeamMember(3, null) } });
        var admin = await server.CookieAsync("admin", "Secret-pass1");
        // Role Server:;1 goes to admin, and the team role ;2 goes to bob for Sales.
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, $"ui-api/roles/edit?roleId=Team:{team.TeamId};2&selectedUsers=bob", admin)).StatusCode);

        async Task<JToken> UserTeamAsync(string cookie) => await SendAsync(server, cookie, "ui-api/analytics/userTeam", HttpMethod.Get);
        var all = await UserTeamAsync(admin);
        // Devices are listed only for a user with several, so bob and carol show none.
        Assert.Equal(new[] { "admin:Desktop,Laptop", "bob:", "carol:" },
            all["users"]!.Select(a => a["name"] + ":" + string.Join(",", a["devices"]!.Select(d => (string)d["name"]))));
        Assert.Equal("Sales", (string)all["teams"]![0]!["name"]);
        var bobs = await UserTeamAsync(await server.CookieAsync("bob", "Secret-pass1"));
        // Bob sees carol, his team member, and himself.
        Assert.Equal(new[] { "bob", "carol" }, bobs["users"]!.Select(a => (string)a["name"]));
        Assert.Equal(team.TeamId.ToString(), (string)bobs["teams"]![0]!["teamId"]);
        var carol = await server.CookieAsync("carol", "Secret-pass1");
        Assert.Equal(new[] { "carol" }, (await UserTeamAsync(carol))["users"]!.Select(a => (string)a["name"]));

        var refused = await server.SendAsync(HttpMethod.Post, Folders + "setServerFolder?folderName=Mine&type=0&displayKey=winword&name=Word", carol);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.DoesNotContain("Mine", Names(await SendAsync(server, carol, Folders + "getAll", HttpMethod.Get)));
    }

    /// <summary>
    /// Every user is added through addadmin with the same password before the server starts.
    /// </summary>
    private static TestServer Start(params string[] users)
    {
        var server = new TestServer();
        foreach (var user in users)
        {
            Assert.True(server.Run("addadmin", "-u", user, "-p", "Secret-pass1"));
        }

        Assert.True(server.Run());
        return server;
    }

    private static string[] Names(JToken folders) => folders.Select(a => (string)a["name"]).ToArray();

    private static async Task<JToken> SendAsync(TestServer server, string cookie, string path, HttpMethod method = null)
    {
        var response = await server.SendAsync(method ?? HttpMethod.Post, path, cookie);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A missing content type passes; a present one must be JSON.
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType ?? "application/json");
        var text = await response.Content.ReadAsStringAsync();
        // An empty body comes back as null.
        return text.Length == 0 ? null : JToken.Parse(text);
    }
}
