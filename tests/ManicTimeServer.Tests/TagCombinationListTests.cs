using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Tags;
using Xunit;

namespace ManicTimeServer.Tests;

public class TagCombinationListTests
{
    private const string List = "api/tagCombinationList";

    // A manual list with a group for bob, ETag/304, getAll and the web page for editors only, POST only from a service.
    [Fact]
    public async Task ManualListServedToClientsAndServicePost()
    {
        using var server = new TestServer();
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run("addadmin", "-u", "bob", "-p", "Secret-pass2"));
        Assert.True(server.Run());
        var admin = await server.CookieAsync("admin", "Secret-pass1");
        // Only admin is put in this role. The refusals of bob's cookie on the editor page and of
        // bob's getAll below rely on bob staying outside it.
        await server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        var (adminToken, bobToken) = (await server.TokenAsync("admin", "Secret-pass1"), await server.TokenAsync("bob", "Secret-pass2"));

        // Before any edit the tag source is type 0.
        Assert.Equal(0, (int)(await server.GetAsync("ui-api/tags/editTags", admin))["sourceType"]);
        await EditTagsAsync(server, admin, "inputType=Manual&manualTags=" + Uri.EscapeDataString("Client A, Design\n[bob]\nInternal"));
        Assert.Equal(new[] { "Client A, Design", "[bob]", "Internal" }, (await server.GetAsync("ui-api/tags", admin))["manualTags"]!.ToObject<string[]>());
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, "ui-api/tags", await server.CookieAsync("bob", "Secret-pass2"))).StatusCode);

        // Both API versions run the same steps, so each pass must end in the state it started from
        // (see the last line of the loop).
        foreach (var accept in new[] { "application/vnd.manictime.v3+json", "application/vnd.manictime.v2+json" })
        {
            var bobs = await server.SendAsync(HttpMethod.Get, List, bearer: bobToken, accept: accept);
            // Bob gets the lines before any header plus the lines under his own [bob] header. The
            // header line itself is not part of the list.
            Assert.Equal(new[] { "Client A, Design", "Internal" }, JObject.Parse(await bobs.Content.ReadAsStringAsync())["tagCombinations"]!.ToObject<string[]>());
            var request = new HttpRequestMessage(HttpMethod.Get, List) { Headers = { { "Authorization", "Bearer " + bobToken }, { "Accept", accept } } };
            // The same ETag sent back on an unchanged list must give 304, not the list again.
            request.Headers.IfNoneMatch.Add(bobs.Headers.ETag!);
            Assert.Equal(HttpStatusCode.NotModified, (await server.Client.SendAsync(request)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, List + "?getAll=true", bearer: bobToken, accept: accept)).StatusCode);
            var admins = await server.SendAsync(HttpMethod.Get, List, bearer: adminToken, accept: accept);
            // Admin has no header of his own, so he gets only the lines before the first header.
            Assert.Equal(new[] { "Client A, Design" }, JObject.Parse(await admins.Content.ReadAsStringAsync())["tagCombinations"]!.ToObject<string[]>());

            var post = JObject.Parse("{tagCombinations: ['X, Y'], userTagCombinationLists: [{users: ['bob'], tagCombinations: ['B']}]}");
            // The POST is refused while the source is Manual. It is accepted only after the source
            // is switched to Service.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Post, List, bearer: adminToken, accept: accept, json: post)).StatusCode);
            await EditTagsAsync(server, admin, "inputType=Service");
            Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, List, bearer: adminToken, accept: accept, json: post)).StatusCode);
            var all = await server.SendAsync(HttpMethod.Get, List + "?getAll=true", bearer: adminToken, accept: accept);
            // The posted user 'bob' comes back in header form, "[bob]".
            Assert.Equal("[bob]", (string)JObject.Parse(await all.Content.ReadAsStringAsync())["userTagCombinationLists"]![0]!["users"]![0]);
            // Puts the manual list back for the next Accept version.
            await EditTagsAsync(server, admin, "inputType=Manual&manualTags=" + Uri.EscapeDataString("Client A, Design\n[bob]\nInternal"));
        }
    }

    // The file is read when it is chosen, an edit is picked up, and it is still watched after a restart; a missing file is an empty list.
    [Fact]
    public async Task FileListFollowsTheFile()
    {
        // The directory is deleted in the finally block even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("tags");
        var file = Path.Combine(dir.FullName, "tags.txt");
        await File.WriteAllTextAsync(file, "From, File\n");
        try
        {
            using var server = new TestServer();
            Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
            Assert.True(server.Run());
            var admin = await server.CookieAsync("admin", "Secret-pass1");
            await EditTagsAsync(server, admin, "inputType=File&fileLocation=" + Uri.EscapeDataString(file));
            Assert.Equal(new[] { "From, File" }, await TagsAsync(server, admin));

            // The restart comes before the append, so the edit can only be seen if the file is
            // watched again after the restart.
            server.Stop();
            Assert.True(server.Run());
            await File.AppendAllTextAsync(file, "Appended\n");
            // This waits up to 40 × 250 ms = 10 s for the watcher to pick up the appended line.
            for (var i = 0; i < 40 && (await TagsAsync(server, admin)).Length == 1; i++)
            {
                await Task.Delay(250);
            }
            Assert.Equal(new[] { "From, File", "Appended" }, await TagsAsync(server, admin));

            // Choosing a file that does not exist still returns OK and gives an empty list.
            await EditTagsAsync(server, admin, "inputType=File&fileLocation=" + Uri.EscapeDataString(Path.Combine(dir.FullName, "missing.txt")));
            Assert.Empty(await TagsAsync(server, admin));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    [Fact]
    public void ParsedListKeepsHeadersSkipsBlanksAndUsesOneCasing()
    {
        var parsed = TagsParser.LineParser.ParseTagCombinationLists("Client A, design\n\n  [bob, ann]\n{Team 1}\nDesign, client a\nInternal\n[ann]\n");
        // Blank lines are dropped and header lines are kept. "Design, client a" stays, because it
        // sits under another header, but it takes each tag's casing from its first appearance.
        Assert.Equal(new[] { "Client A, design", "[bob, ann]", "{Team 1}", "design, Client A", "Internal", "[ann]" },
            TagsParser.TagCombinations.GetDistinctAndSingleCaseTagCombinations(parsed));
        // The unparsed form keeps blank lines as "" and the casing as written.
        Assert.Equal(new[] { "Client A, design", "", "[bob, ann]", "{Team 1}", "Design, client a", "Internal", "", "[ann]" },
            Oblatix.ManicTime.Server.TagCombinationLists.TagCombinationListServiceHelper.GetUnparsedTagCombinations(parsed));
        Assert.Empty(TagsParser.TagCombinations.GetDistinctAndSingleCaseTagCombinations(TagsParser.LineParser.ParseTagCombinationLists(null)));
        // An empty tag between two commas is refused.
        Assert.Throws<InvalidTagNameException>(() => TagsParser.TagCombinations.GetDistinctAndSingleCaseTagCombinations(
            new Dictionary<string[], string[]> { [new[] { "bob" }] = new[] { "A,,B" } }));

        var list = new[] { "Common", "[bob]", "Bob's", "{Design}", "Team's", "[ann]", "{Sales}", "Ann's or sales'", "[carl]", "Common" };
        // "BOB" matches [bob]. The second "Common", under [carl], is not added.
        Assert.Equal(new[] { "Common", "Bob's" }, TagsParser.TagCombinations.GetForTeamOrUser(list, "BOB", new HashSet<string>()));
        // Carl gets the lines of his teams, matched without regard to case, and his own "Common"
        // is not repeated.
        Assert.Equal(new[] { "Common", "Team's", "Ann's or sales'" }, TagsParser.TagCombinations.GetForTeamOrUser(list, "carl", new HashSet<string>(new[] { "design", "Sales" }, StringComparer.OrdinalIgnoreCase)));
    }

    private static async Task EditTagsAsync(TestServer server, string cookie, string query) =>
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "ui-api/tags/editTags?" + query, cookie)).StatusCode);

    private static async Task<string[]> TagsAsync(TestServer server, string cookie) =>
        (await server.GetAsync("ui-api/tags", cookie))["manualTags"]?.ToObject<string[]>() ?? Array.Empty<string>();
}
