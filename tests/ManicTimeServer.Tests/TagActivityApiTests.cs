using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Xunit;

namespace ManicTimeServer.Tests;

public class TagActivityApiTests
{
    private const string V3 = "application/vnd.manictime.v3+json";
    private const string Range = "?fromTime=2026-12-07T00:00:00%2B01:00&toTime=2026-12-08T00:00:00%2B01:00";

    private static async Task<(TestServer Server, string Admin, string Bob)> StartWithTokensAsync()
    {
        var server = new TestServer();
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", (await server.StartAsync()).Admin);
        return (server, await server.TokenAsync("admin", "Secret-pass1"), await server.TokenAsync("bob", "Other-pass2"));
    }

    private static async Task<(HttpStatusCode, JToken)> SendAsync(TestServer server, string token, HttpMethod method, string path, string json = null)
    {
        var response = await server.SendAsync(method, path, bearer: token, accept: V3, json: json == null ? null : TestServer.Parse(json), environmentId: "dev1");
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.StartsWith('{') ? TestServer.Parse(text) : null);
    }

    private static string Tag(string name, int duration, string expected = null) =>
        $"{{expectedLastChangeId: {(expected == null ? "null" : $"'{expected}'")}, values: {{name: '{name}', notes: 'Home', " +
        $"timeInterval: {{start: '2026-12-07T09:00:00+01:00', duration: {duration}}}}}}}";

    // Create, update (with the last change id that the answer gave), delete; the v3 GET agrees after a restart.
    [Fact]
    public async Task TagActivitiesAreSavedOnTheServerTagTimeline()
    {
        var (server, admin, bob) = await StartWithTokensAsync();
        using var _ = server;
        var (_, timeline) = await SendAsync(server, admin, HttpMethod.Post, "api/timelines", "{schema: {name: 'ManicTime/Tags'}}");
        var activities = $"api/timelines/{timeline["timelineKey"]}/activities";

        var (status, created) = await SendAsync(server, admin, HttpMethod.Post, activities, Tag("Client A, Design", 3600));
        Assert.Equal(HttpStatusCode.OK, status);
        var activity = created["entities"]!.Single(a => (string)a["entityType"] == "activity");
        Assert.Equal(("Client A, Design", "2026-12-07T10:00:00+01:00"), ((string)activity["values"]!["displayName"], (string)activity["values"]!["endTime"]));
        var id = $"{activities}/{activity["entityId"]}";

        var (_, updated) = await SendAsync(server, admin, HttpMethod.Put, id, Tag("Meeting", 60, (string)created["lastChangeId"]));
        Assert.Equal("Meeting", (string)updated["entities"]![0]!["values"]!["displayName"]);
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(server, admin, HttpMethod.Put, id, Tag("Meeting", 60, (string)created["lastChangeId"]))).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, admin, HttpMethod.Put, id, Tag("Meeting", 0))).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, admin, HttpMethod.Put, id, Tag("A,,B", 60))).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server, bob, HttpMethod.Put, id, Tag("Meeting", 60))).Item1);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, admin, HttpMethod.Post, "api/timelines", "{timelineKey: 'other', name: 'Tags', schema: {name: 'ManicTime/Tags'}}")).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server, admin, HttpMethod.Post, "api/timelines/other/activities", Tag("Meeting", 60))).Item1);

        await SendAsync(server, admin, HttpMethod.Post, activities, Tag("Internal", 600));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, admin, HttpMethod.Delete, id)).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(server, admin, HttpMethod.Delete, id)).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, admin, HttpMethod.Get, activities)).Item1);

        server.Stop();
        Assert.True(server.Run());
        var (_, read) = await SendAsync(server, admin, HttpMethod.Get, activities + Range);
        Assert.Equal(new[] { "Internal" }, read["entities"]!.Where(a => (string)a["entityType"] == "activity").Select(a => (string)a["values"]!["displayName"]));
    }

    // Recent tags with their colors, hidden when the predefined list lacks them; tag key shortcuts are the user's own.
    [Fact]
    public async Task AddTagDialogGetsApprovedRecentTagsAndShortcuts()
    {
        var (server, admin, _) = await StartWithTokensAsync();
        using var __ = server;
        var (cookie, bobCookie) = (await server.CookieAsync("admin", "Secret-pass1"), await server.CookieAsync("bob", "Other-pass2"));
        var (_, timeline) = await SendAsync(server, admin, HttpMethod.Post, "api/timelines", "{schema: {name: 'ManicTime/Tags'}}");
        await SendAsync(server, admin, HttpMethod.Post, $"api/timelines/{timeline["timelineKey"]}/activities", Tag("Client A, Design", 60));
        await SendAsync(server, admin, HttpMethod.Post, $"api/timelines/{timeline["timelineKey"]}/activities", Tag("Meeting, :billable", 60));
        async Task<JObject> AddTagAsync() => JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/personal/addTag/get", cookie)).Content.ReadAsStringAsync());

        var all = await AddTagAsync();
        Assert.Equal(new[] { "Meeting", "Client A, Design" }, all["recentTags"]!.Select(a => (string)a["tagCombination"]));
        Assert.Equal((true, "billable"), ((bool)all["recentTags"]![0]!["billable"], (string)all["billableLabel"]));
        Assert.Matches("^#[0-9A-F]{6}$", (string)all["recentTags"]![1]!["color"]);
        await server.SendAsync(HttpMethod.Post, "ui-api/tags/editTags?inputType=Manual&manualTags=" + Uri.EscapeDataString("meeting\nOther"), cookie);
        var approved = await AddTagAsync();
        Assert.Equal(new[] { "Meeting" }, approved["recentTags"]!.Select(a => (string)a["tagCombination"]));
        Assert.Equal(new[] { "meeting", "Other" }, approved["serverTags"]!.ToObject<string[]>());

        const string Shortcuts = "ui-api/personal/tagKeyShortcuts/";
        await server.SendAsync(HttpMethod.Post, Shortcuts + "save", cookie, json: JObject.Parse("{key: 'm', tags: 'Meeting'}"));
        await server.SendAsync(HttpMethod.Post, Shortcuts + "save", cookie, json: JObject.Parse("{key: 'e', tags: ''}"));
        Assert.Equal("[{\"key\":\"m\",\"tags\":\"Meeting\"}]", await (await server.SendAsync(HttpMethod.Get, Shortcuts + "get", cookie)).Content.ReadAsStringAsync());
        Assert.Equal("[]", await (await server.SendAsync(HttpMethod.Get, Shortcuts + "get", bobCookie)).Content.ReadAsStringAsync());
    }

    // The approval rule: labels aside, the same tags in any order and casing; an empty list approves all.
    [Fact]
    public void ApprovedTagsMatchTheCombinationsTags()
    {
        var container = ApprovedTagsContainer.Build(new[] { ApprovedTag.Parse("Client A, Design"), ApprovedTag.Parse("Meeting") }, false);
        Assert.True(container.IsApproved(new[] { "design", "Client A", ":billable" }));
        Assert.False(container.IsApproved(new[] { "Client A" }));
        Assert.False(container.IsApproved(new[] { "Meeting", "Design" }));
        Assert.True(ApprovedTagsContainer.Build(Array.Empty<ApprovedTag>(), false).IsApproved(new[] { "Anything" }));
        Assert.Null(ApprovedTag.Parse("A,,B"));
    }
}
