using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;
using Xunit;

namespace ManicTimeServer.Tests;

public sealed class JiraSettingsTests : IDisposable
{
    private const string Jira = "ui-api/jira/";
    /// <summary>
    /// Admin is the only user added, so admin's Jira credentials live in the User scope with id 1.
    /// </summary>
    private static readonly SettingsScope Admin = new("User", "1");
    private readonly Process _jira;
    private readonly TestServer _server;
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private readonly string _jiraUrl;

    public JiraSettingsTests()
    {
        // The Jira Cloud stand-in (stubs/jira_cloud.py) on a free port: the app jid:js, projects DEMO, OPS and SEC (not browsable).
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // nobrowse makes SEC unbrowsable. The settings still list it, and GetJiraProjectsAsync
        // reports CanBrowse false for it.
        new[] { Path.Combine(dir, "stubs", "jira_cloud.py"), "0", "jid:js", "project=10000:DEMO:Demo", "project=10001:OPS:Operations",
            "project=10002:SEC:Secret:nobrowse", "status=1:Open", "status=2:Done" }.ToList().ForEach(start.ArgumentList.Add);
        _jira = Process.Start(start)!;
        _jiraUrl = _jira.StandardOutput.ReadLine()!.Replace("Listening on: ", "");

        // Both Atlassian hosts go to the same process; jira.clientId and jira.clientSecret match
        // its "jid:js".
        _server = new TestServer(("http.hostMap", new[] { "auth.atlassian.com=" + _jiraUrl, "api.atlassian.com=" + _jiraUrl }),
            ("jira.clientId", "jid"), ("jira.clientSecret", "js"));
        Assert.True(_server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(_server.Run());
    }

    private async Task<string> CallbackAsync(string code, string cookie)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_server.Client.BaseAddress!, Jira + "callback?code=" + code));
        request.Headers.Add("Cookie", cookie);
        var response = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    // The browser's way: Jira's authorize page (the stand-in) sends it back to the callback with a code.
    private async Task<string> ConnectAsync(string cookie)
    {
        var redirectUri = _server.Client.BaseAddress + Jira + "callback";
        // Calls the authorize page directly, with the server's callback as redirect_uri.
        var response = await _client.GetAsync($"{_jiraUrl}/authorize?audience=api.atlassian.com&client_id=jid&redirect_uri={redirectUri}&response_type=code&state=s");
        // The code is read as the first parameter of the Location query.
        var code = response.Headers.Location!.Query.Split('&')[0].Replace("?code=", "");
        return await CallbackAsync(code, cookie);
    }

    [Fact]
    public async Task UserConnectsPicksProjectsAndStatusesAndDisconnects()
    {
        // Without a session every Jira action answers 401, including the callback.
        foreach (var path in new[] { "callback?code=x", "settings", "savedjirasettings" })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SendAsync(HttpMethod.Get, Jira + path)).StatusCode);
        }
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SendAsync(HttpMethod.Post, Jira + "disconnect")).StatusCode);
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        Assert.Equal("/private/administration/myPlugins/jira/settings", await ConnectAsync(admin));

        var fields = (await _server.GetAsync(Jira + "settings", admin))["fields"]!;
        // Field 1 holds the projects and field 3 the statuses; unbrowsable Secret is offered too.
        Assert.Equal(new[] { "Demo", "Operations", "Secret" }, fields[1]!["pluginAppOptions"]!.Select(a => (string)a["label"]));
        Assert.Equal(new[] { "Open", "Done" }, fields[3]!["pluginAppOptions"]!.Select(a => (string)a["label"]));

        var saved = JObject.Parse("""{"projects":[{"id":"10000","key":"DEMO","projectName":"Demo","isSelected":true}],"issueStatuses":[{"id":"1","statusName":"Open"}]}""");
        Assert.Equal(HttpStatusCode.OK, (await _server.SendAsync(HttpMethod.Post, Jira + "settings", admin, json: saved)).StatusCode);
        _server.Stop();
        Assert.True(_server.Run());
        // The saved JSON must survive the restart unchanged, compared with DeepEquals.
        Assert.True(JToken.DeepEquals(saved, await _server.GetAsync(Jira + "savedjirasettings", admin)));

        // The saved projects and statuses are selected; the others that Jira has follow them.
        fields = (await _server.GetAsync(Jira + "settings", admin))["fields"]!;
        Assert.Equal(new[] { "10000", "10001", "10002" }, fields[1]!["pluginAppOptions"]!.Select(a => (string)a["value"]));
        Assert.Equal(new[] { "10000" }, fields[1]!["selectedOptions"]!.Select(a => (string)a));
        Assert.Equal(new[] { "1" }, fields[3]!["selectedOptions"]!.Select(a => (string)a));

        // A GET (a link or an image of another site) changes nothing.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _server.SendAsync(HttpMethod.Get, Jira + "disconnect", admin)).StatusCode);
        Assert.True(JToken.DeepEquals(saved, await _server.GetAsync(Jira + "savedjirasettings", admin)));
        Assert.Equal(HttpStatusCode.OK, (await _server.SendAsync(HttpMethod.Post, Jira + "disconnect", admin)).StatusCode);
        // After disconnecting, savedjirasettings answers 204 and the credentials are deleted.
        Assert.Equal(HttpStatusCode.NoContent, (await _server.SendAsync(HttpMethod.Get, Jira + "savedjirasettings", admin)).StatusCode);
        Assert.Null(_server.AppSettings.GetSnapshot(Admin).Get<JObject>("jira.credentials"));
    }

    [Fact]
    public async Task BadCodeExpiredTokenAndProjectWithoutBrowsePermission()
    {
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        // A code the server can't exchange ends on the error page and stores no credentials.
        Assert.Equal("/private/administration/myPlugins/error/Jira", await CallbackAsync("bad", admin));
        Assert.Null(_server.AppSettings.GetSnapshot(Admin).Get<JObject>("jira.credentials"));

        // An expired access token is renewed (the stand-in refuses an unknown one) before Jira is read.
        await ConnectAsync(admin);
        var credentials = _server.AppSettings.GetSnapshot(Admin).GetJiraCredentials();
        // Writes an already-expired token; the change counts only once CommitAsync has run.
        using (var updater = await _server.AppSettings.GetUpdaterAsync(Admin))
        {
            credentials.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
            credentials.AccessToken = "expired";
            updater.SetJiraCredentials(credentials);
            await updater.CommitAsync();
        }
        await _server.GetAsync(Jira + "settings", admin);
        var renewed = _server.AppSettings.GetSnapshot(Admin).GetJiraCredentials();
        Assert.NotEqual("expired", renewed.AccessToken);
        // Renewal also replaces the refresh token and sets an expiry more than 30 minutes ahead.
        Assert.NotEqual(credentials.RefreshToken, renewed.RefreshToken);
        Assert.True(renewed.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));

        // Built on the server's AppSettings, the same settings that hold http.hostMap.
        var provider = new JiraDataProvider(new JiraHttpClient(new HttpRequestSenderCache(_server.AppSettings)));
        var projects = await provider.GetJiraProjectsAsync(renewed.AccessToken, renewed.CloudId);
        Assert.Equal(new[] { ("DEMO", true), ("OPS", true), ("SEC", false) }, projects.Select(a => (a.Key, a.CanBrowse)));
    }

    public void Dispose()
    {
        _server.Dispose();
        _client.Dispose();
        _jira.Kill();
        _jira.WaitForExit();
    }
}
