using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>
/// Covers the screenshot settings, the shared report settings and both tracker setup files, each
/// through the ui-api with an admin cookie.
/// </summary>
public class SetupAndSharedReportSettingsTests
{
    private const string Shots = "ui-api/screenshotsSettings";
    private const string Reports = "ui-api/sharedReportSettings/";

    // carol, a user without a password, besides admin and bob.
    private static async Task<(string Admin, string Bob)> StartWithCarolAsync(TestServer server)
    {
        // carol is added without a password, which is what makes checkUser answer 2 for her in the
        // setup file test.
        Assert.True(server.Run("addadmin", "-u", "carol"));
        return await server.StartAsync();
    }

    [Fact]
    public async Task ScreenshotSettingsOutliveARestartAndTurningThemOffKeepsFolderAndDays()
    {
        using var server = new TestServer();
        var (admin, bob) = await StartWithCarolAsync(server);
        // These values are read back only after a stop and a fresh run, so they must come from
        // stored settings.
        await server.PostAsync(Shots + "?screenshotsEnabled=true&path=/tmp/shots&isPathDefault=false&daysLimitValue=7&blurSelected=true", admin);
        server.Stop();
        Assert.True(server.Run());
        Assert.Equal(JObject.Parse("""{"enabled":true,"dir":"/tmp/shots","keepDays":7,"blur":true}"""), await server.GetAsync(Shots, admin), JToken.EqualityComparer);

        // Turning screenshots off ignores the posted folder, days and blur, so the earlier ones
        // stay.
        await server.PostAsync(Shots + "?screenshotsEnabled=false&path=/other&isPathDefault=false&daysLimitValue=1&blurSelected=false", admin);
        Assert.Equal(JObject.Parse("""{"enabled":false,"dir":"/tmp/shots","keepDays":7,"blur":true}"""), await server.GetAsync(Shots, admin), JToken.EqualityComparer);
        // The default folder and days.
        await server.PostAsync(Shots + "?screenshotsEnabled=true&path=/x&isPathDefault=true&blurSelected=false", admin);
        // With isPathDefault=true the posted path is dropped (dir null), and without
        // daysLimitValue the days fall back to 3.
        Assert.Equal(JObject.Parse("""{"enabled":true,"dir":null,"keepDays":3,"blur":false}"""), await server.GetAsync(Shots, admin), JToken.EqualityComparer);

        // After this edit role 1 holds only admin, so every request from bob below must be
        // refused.
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, Shots, bob)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, Reports + "getAll", bob)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Post, "ui-api/setup", bob)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, "ui-api/setup/checkUser?clientUsername=admin", bob)).StatusCode);
        // %5C is a backslash, so the client username here is a\b.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, "ui-api/setup-obsolete/checkUser?clientUsername=a%5Cb", bob)).StatusCode);
    }

    [Fact]
    public async Task SharedReportIsEditedResetAndDeletedButNotWithoutNameOrTags()
    {
        using var server = new TestServer();
        var (admin, _) = await StartWithCarolAsync(server);
        // An empty name or an empty tag list must save nothing, so the list stays empty.
        await server.PostAsync(Reports + "edit?name=&tagCombinations=acme&billableFilterType=1", admin);
        await server.PostAsync(Reports + "edit?name=Billable&tagCombinations=&billableFilterType=1", admin);
        Assert.Empty(await server.GetAsync(Reports + "getAll", admin));

        // %20 is a space and %0A a newline: two equal "acme, web" lines collapse into one, and
        // "bad,,tag" with its empty tag is dropped.
        await server.PostAsync(Reports + "edit?name=Billable&tagCombinations=acme,%20web%0Aacme,%20web%0Abad,,tag&billableFilterType=1", admin);
        var report = (await server.GetAsync(Reports + "getAll", admin)).Single();
        Assert.Equal(new[] { "acme, web" }, report["tagCombinations"]!.ToObject<string[]>());
        Assert.Equal(1, report["billableFilterType"]!.Value<int>());
        var id = report["id"]!.Value<int>();
        // The edit renames the report; reset afterwards must keep that name yet give a hash
        // different from the first one.
        await server.PostAsync(Reports + $"edit?id={id}&name=Renamed&tagCombinations=acme&billableFilterType=2", admin);
        await server.PostAsync(Reports + $"reset?id={id}", admin);
        var changed = await server.GetAsync(Reports + $"get?id={id}", admin);
        Assert.Equal("Renamed", changed["name"]!.ToString());
        Assert.NotEqual(report["hash"]!.ToString(), changed["hash"]!.ToString());

        await server.PostAsync(Reports + $"delete?id={id}", admin);
        Assert.Empty(await server.GetAsync(Reports + "getAll", admin));
        // A report that is gone: an empty one, and an edit saves nothing.
        Assert.Null((await server.GetAsync(Reports + $"get?id={id}", admin))["name"]!.Value<string>());
        // Editing with the id of a deleted report must not bring it back.
        await server.PostAsync(Reports + $"edit?id={id}&name=Again&tagCombinations=acme&billableFilterType=0", admin);
        Assert.Empty(await server.GetAsync(Reports + "getAll", admin));
    }

    [Fact]
    public async Task UnderMultitenancyEachOwnerSeesAndChangesOnlyItsOwnSharedReports()
    {
        // With multitenancy on, reports belong to the user who made them.
        using var server = new TestServer(("multitenancy.enabled", true));
        var (admin, bob) = await StartWithCarolAsync(server);
        await server.PostAsync(Reports + "edit?name=Mine&tagCombinations=acme&billableFilterType=0", admin);
        var id = (await server.GetAsync(Reports + "getAll", admin)).Single()["id"]!.Value<int>();
        Assert.Empty(await server.GetAsync(Reports + "getAll", bob));
        Assert.Null((await server.GetAsync(Reports + $"get?id={id}", bob))["name"]!.Value<string>());

        // bob's delete and edit of admin's report must both leave it unchanged.
        await server.PostAsync(Reports + $"delete?id={id}", bob);
        await server.PostAsync(Reports + $"edit?id={id}&name=Stolen&tagCombinations=x&billableFilterType=0", bob);
        Assert.Equal("Mine", (await server.GetAsync(Reports + "getAll", admin)).Single()["name"]!.ToString());
    }

    [Fact]
    public async Task TrackerSetupFileCarriesATokenThatTheApiTakesAndIsKeptWithoutSecrets()
    {
        using var server = new TestServer();
        var (admin, _) = await StartWithCarolAsync(server);
        // checkUser answers 0 for a user with a password, 2 for one without, and 1 for an unknown
        // or empty name.
        foreach (var (name, status) in new[] { ("admin", 0), ("carol", 2), ("nobody", 1), ("", 1) })
        {
            Assert.Equal(status, (await server.GetAsync("ui-api/setup/checkUser?clientUsername=" + name, admin)).Value<int>());
        }

        var post = new HttpRequestMessage(HttpMethod.Post, "ui-api/setup") { Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["serverUrl"] = "http://127.0.0.1:8080", ["clientUsername"] = "Admin", ["dataFolderOption"] = "custom", ["dataFolder"] = @"D:\MT",
        }) };
        // The form body needs a hand-built request, so the cookie is added by hand as well.
        post.Headers.Add("Cookie", admin);
        var response = await server.Client.SendAsync(post);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(@"D:\MT", file["paths"]!["dataDir"]!.ToString());
        // The token written into the file must be accepted as a bearer by the v2 API.
        var api = await server.SendAsync(HttpMethod.Get, "api", bearer: file["server"]!["accessToken"]!.ToString(), accept: "application/vnd.manictime.v2+json");
        Assert.Equal(HttpStatusCode.OK, api.StatusCode);

        server.Stop();
        Assert.True(server.Run());
        // After a restart the kept file has the url and username, but its accessToken is null.
        var saved = await server.GetAsync("ui-api/setup", admin);
        Assert.Equal(new[] { "http://127.0.0.1:8080", "Admin", null }, new[] { "url", "username", "accessToken" }.Select(a => saved["server"]![a]!.Value<string>()));
        Assert.Equal("forbid", saved["_override"]!.ToString());
    }

    [Fact]
    public async Task ObsoleteSetupFileIsXmlWithTheLicenceAndTheServer()
    {
        using var server = new TestServer();
        var (admin, _) = await StartWithCarolAsync(server);
        var post = new HttpRequestMessage(HttpMethod.Post, "ui-api/setup-obsolete") { Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["licenseType"] = "trial", ["serverUrl"] = "http://127.0.0.1:8080", ["publishTagTimeline"] = "true", ["password"] = "db-secret",
        }) };
        post.Headers.Add("Cookie", admin);
        var response = await server.Client.SendAsync(post);
        Assert.Equal("application/xml", response.Content.Headers.ContentType!.MediaType);
        var xml = System.Xml.Linq.XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!;
        Assert.Equal("trial", xml.Element("License")!.Element("Value")!.Value);
        // The downloaded file carries the posted password, while the kept copy below has it as
        // null.
        Assert.Equal("db-secret", xml.Element("Password")!.Element("Value")!.Value);
        var published = xml.Element("Servers")!.Elements().Single();
        Assert.Equal("http://127.0.0.1:8080", published.Element("Url")!.Value);
        Assert.Equal("ManicTime/Tags", published.Descendants("TimelineType").Single().Value);

        var saved = await server.GetAsync("ui-api/setup-obsolete", admin);
        Assert.Equal("trial", saved["license"]!["value"]!.ToString());
        Assert.Equal(JTokenType.Null, saved["password"]!.Type);

        // A kept file without a server, then one with a client user that keeps the kept client password.
        await server.PostAsync("ui-api/setup-obsolete?licenseType=trial", admin);
        // %5C is a backslash; logOnAs=custom stores the client username d\ann.
        await server.PostAsync("ui-api/setup-obsolete?licenseType=trial&serverUrl=http://127.0.0.1:8080&logOnAs=custom&clientUsername=d%5Cann&updateClientPassword=true", admin);
        Assert.Equal(@"d\ann", (await server.GetAsync("ui-api/setup-obsolete", admin))["servers"]![0]!["username"]!.ToString());
    }
}
