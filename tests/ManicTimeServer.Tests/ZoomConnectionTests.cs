using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

public sealed class ZoomConnectionTests : IDisposable
{
    private const string Zoom = "ui-api/plugins/zoom/";
    /// <summary>
    /// These match the "zid:zs" the Zoom process is started with; any other secret fails at the
    /// token exchange.
    /// </summary>
    private static readonly JObject App = new() { ["clientId"] = "zid", ["clientSecret"] = "zs" };
    private readonly Process _zoom;
    private readonly TestServer _server;
    private readonly HttpClient _client;
    private readonly string _zoomUrl;

    public ZoomConnectionTests()
    {
        // The Zoom OAuth stand-in (stubs/zoom_oauth.py) on a free port, for the Zoom user zu-42 and the app zid:zs.
        var dir = AppContext.BaseDirectory;
        // Climbs up from the output directory until a directory holding "stubs" is found.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // Port "0" lets the system choose a free port.
        new[] { Path.Combine(dir, "stubs", "zoom_oauth.py"), "0", "zu-42", "zid:zs" }.ToList().ForEach(start.ArgumentList.Add);
        _zoom = Process.Start(start)!;
        // The first line the process writes must be the address it listens on; ReadLine blocks
        // until it comes.
        _zoomUrl = _zoom.StandardOutput.ReadLine()!.Replace("Listening on: ", "");

        // zoom.us is sent to the local process. "vt" is the token that the deauthorize call must
        // carry.
        _server = new TestServer(("http.hostMap", new[] { "zoom.us=" + _zoomUrl }), ("zoom.verificationToken", "vt"));
        Assert.True(_server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(_server.Run("addadmin", "-u", "bob", "-p", "Other-pass2", "-noadmin"));
        // Run with no arguments starts the server; the runs before it only add the two users.
        Assert.True(_server.Run());
        // Redirects are not followed so that each Location can be checked, and cookies are sent by
        // hand per request.
        _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    }

    private async Task<string> RedirectAsync(string url, string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_server.Client.BaseAddress!, url));
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var response = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    // The browser's way: Zoom's authorize page (the stand-in), the server's OAuth endpoint, the plug-in's callback.
    private async Task<string> SignInAsync(string authorizeUrl, string cookie)
    {
        // The authorize step needs no cookie and must redirect back to the server's OAuth endpoint
        // with a code.
        var afterZoom = await RedirectAsync(authorizeUrl.Replace("https://zoom.us", _zoomUrl));
        Assert.StartsWith(_server.Client.BaseAddress + "ui-api/plugins/oauth?code=", afterZoom);
        // The OAuth endpoint forwards to the plug-in's callback, which needs the user's cookie.
        // The answer is the final local path.
        return await RedirectAsync(await RedirectAsync(afterZoom), cookie);
    }

    private async Task<string> ConnectAsync(string cookie) =>
        await SignInAsync((string)(await _server.JsonAsync(HttpMethod.Post, Zoom + "oauthuri", cookie))["url"], cookie);

    private async Task<string[]> ZoomTimelinesAsync(string cookie) =>
        (await _server.GetAsync("ui-api/myTimelines", cookie)).Where(a => (string)a["deviceDisplayName"] == "Zoom")
            .SelectMany(a => a["timelines"]).Select(a => (string)a["timelineKey"]).ToArray();

    private async Task<string[]> ActionUrlsAsync(string path, string cookie) =>
        (await _server.GetAsync(path, cookie)).Where(a => (string)a["name"] == "Zoom").SelectMany(a => a["actions"]).Select(a => (string)a["url"]).ToArray();

    [Fact]
    public async Task AdministratorSetsUpEditsAndRemovesZoom()
    {
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        var bob = await _server.CookieAsync("bob", "Other-pass2");
        // Bob keeps the default role only: no ManagePlugins.
        Assert.True((await _server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin)).IsSuccessStatusCode);
        // Bob lacks the right to manage plugins.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Post, Zoom + "configure", bob, json: App)).StatusCode);
        Assert.Empty(await _server.GetAsync("ui-api/plugins/myConnections", bob));

        Assert.Equal("private/administration/connections", (string)(await _server.JsonAsync(HttpMethod.Post, Zoom + "configure", admin, App))["url"]);
        Assert.Equal("zid", (string)_server.AppSettings.GetSnapshotForGlobalScope().Get<JObject>("zoom.configuration")["clientId"]);
        // The secret is not stored as given, yet the form below shows it as entered.
        Assert.NotEqual("zs", (string)_server.AppSettings.GetSnapshotForGlobalScope().Get<JObject>("zoom.configuration")["clientSecret"]);
        var form = await _server.GetAsync(Zoom + "configure", admin);
        Assert.Equal("zs", (string)form["fields"]![1]!["value"]);
        // The third field lists the redirect address to register with Zoom: the server's base
        // address plus ui-api/plugins/oauth.
        Assert.Equal(_server.Client.BaseAddress + "ui-api/plugins/oauth", (string)form["fields"]![2]!["values"]![0]);
        Assert.Equal(new[] { Zoom + "remove", "private/administration/connections/zoom/configure" },
            await ActionUrlsAsync("ui-api/plugins/connectionsConfiguration", admin));

        // A changed secret asks first; the edit deletes every user's Zoom timeline.
        await ConnectAsync(bob);
        Assert.Single(await ZoomTimelinesAsync(bob));
        var changed = new JObject { ["clientId"] = "zid", ["clientSecret"] = "new" };
        var confirm = await _server.JsonAsync(HttpMethod.Post, Zoom + "configure", admin, changed);
        // A changed secret is not saved. The answer points at editconfiguration to confirm, and
        // nothing is deleted until that call.
        Assert.Equal((Zoom + "editconfiguration", 5), ((string)confirm["url"], (int)confirm["type"]));
        Assert.Single(await ZoomTimelinesAsync(bob));
        // The confirmed edit removes every user's Zoom timeline, even though it sends the old
        // values back.
        await _server.JsonAsync(HttpMethod.Post, Zoom + "editconfiguration", admin, App);
        Assert.Empty(await ZoomTimelinesAsync(bob));

        await ConnectAsync(bob);
        // Removal drops every user's connection and timeline; only the configure action is left.
        await _server.JsonAsync(HttpMethod.Post, Zoom + "remove", admin);
        Assert.Empty(await ZoomTimelinesAsync(bob));
        Assert.Empty(await _server.GetAsync("ui-api/plugins/myConnections", bob));
        Assert.Equal(new[] { "private/administration/connections/zoom/configure" }, await ActionUrlsAsync("ui-api/plugins/connectionsConfiguration", admin));

        // An app saved without its secret: a save with one asks first, in Zoom's own words.
        await _server.JsonAsync(HttpMethod.Post, Zoom + "configure", admin, new JObject { ["clientId"] = "zid" });
        confirm = await _server.JsonAsync(HttpMethod.Post, Zoom + "configure", admin, App);
        Assert.Equal((Zoom + "editconfiguration", 5), ((string)confirm["url"], (int)confirm["type"]));
    }

    [Fact]
    public async Task UserConnectsGetsATimelineAndDisconnects()
    {
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        await _server.JsonAsync(HttpMethod.Post, Zoom + "configure", admin, App);
        // Before signing in, the user's only action is to start the OAuth flow.
        Assert.Equal(new[] { Zoom + "oauthuri" }, await ActionUrlsAsync("ui-api/plugins/myConnections", admin));

        Assert.Equal("/private/administration/myConnections", await ConnectAsync(admin));
        var timeline = Assert.Single(await ZoomTimelinesAsync(admin));
        Assert.Equal(new[] { Zoom + "disconnect" }, await ActionUrlsAsync("ui-api/plugins/myConnections", admin));
        // The refresh token is kept in the scope of user 1, which is admin.
        Assert.NotNull(_server.AppSettings.GetSnapshot(new Oblatix.ManicTime.Shared.AppSettings.SettingsScope("User", "1")).Get<string>("zoom.refreshToken"));

        _server.Stop();
        Assert.True(_server.Run());
        // After the restart the same timeline key must still be there.
        Assert.Equal(new[] { timeline }, await ZoomTimelinesAsync(admin));
        Assert.Equal(new[] { Zoom + "disconnect" }, await ActionUrlsAsync("ui-api/plugins/myConnections", admin));

        await _server.JsonAsync(HttpMethod.Post, Zoom + "disconnect", admin);
        Assert.Empty(await ZoomTimelinesAsync(admin));
        Assert.Equal(new[] { Zoom + "oauthuri" }, await ActionUrlsAsync("ui-api/plugins/myConnections", admin));
    }

    [Fact]
    public async Task UnknownStateTestConnectionAndDeauthorization()
    {
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        await _server.JsonAsync(HttpMethod.Post, Zoom + "configure", admin, App);

        // A state that no session started ends on the error page; the OAuth endpoint sends only to a local path.
        Assert.Equal("/private/administration/myConnections/error/zoom",
            await RedirectAsync(Zoom + "callback?code=x&state=/ui-api/plugins/zoom/callback,none", admin));
        // An absolute address in the state is refused with 400, so the endpoint never redirects
        // off the server.
        Assert.Equal(HttpStatusCode.BadRequest, (await _server.SendAsync(HttpMethod.Get, "ui-api/plugins/oauth?code=x&state=https://evil.example/,1")).StatusCode);
        Assert.Empty(await ZoomTimelinesAsync(admin));

        // The test connection signs in and reports, keeping nothing; a wrong secret fails at the token exchange.
        var test = await _server.JsonAsync(HttpMethod.Post, Zoom + "testconnection", admin, App);
        // A successful test ends on the configure page with testConnection=success and creates no
        // timeline.
        Assert.Equal("/private/administration/connections/zoom/configure?testConnection=success", await SignInAsync((string)test["url"], admin));
        test = await _server.JsonAsync(HttpMethod.Post, Zoom + "testconnection", admin, new JObject { ["clientId"] = "zid", ["clientSecret"] = "bad" });
        Assert.Equal("/private/administration/myConnections/error/zoom", await SignInAsync((string)test["url"], admin));
        Assert.Empty(await ZoomTimelinesAsync(admin));

        // Zoom's deauthorization removes the timeline of its user, with the verification token only.
        await ConnectAsync(admin);
        // zu-42 is the Zoom user the process signs in, so this event targets admin's connection.
        var deauthorization = JObject.Parse("""{"event":"app_deauthorized","payload":{"user_id":"zu-42","client_id":"zid"}}""");
        var request = new HttpRequestMessage(HttpMethod.Post, Zoom + "deauthorize") { Content = new StringContent(deauthorization.ToString(), System.Text.Encoding.UTF8, "application/json") };
        request.Headers.TryAddWithoutValidation("Authorization", "wrong");
        // A wrong Authorization value is refused, and the timeline stays.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.Client.SendAsync(request)).StatusCode);
        Assert.Single(await ZoomTimelinesAsync(admin));
        // A new request is built because an HttpRequestMessage cannot be sent twice.
        request = new HttpRequestMessage(HttpMethod.Post, Zoom + "deauthorize") { Content = new StringContent(deauthorization.ToString(), System.Text.Encoding.UTF8, "application/json") };
        request.Headers.TryAddWithoutValidation("Authorization", "vt");
        Assert.Equal(HttpStatusCode.OK, (await _server.Client.SendAsync(request)).StatusCode);
        Assert.Empty(await ZoomTimelinesAsync(admin));
        Assert.Equal(new[] { Zoom + "oauthuri" }, await ActionUrlsAsync("ui-api/plugins/myConnections", admin));
    }

    /// <summary>
    /// The server is disposed first, and the Zoom process is waited for so that it has ended before
    /// the next test.
    /// </summary>
    public void Dispose()
    {
        _server.Dispose();
        _client.Dispose();
        _zoom.Kill();
        _zoom.WaitForExit();
    }
}
