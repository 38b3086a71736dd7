using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>
/// Each test starts its own python process serving Google's APIs, and a server whose http.hostMap
/// sends the three Google hosts to it; Dispose stops both.
/// </summary>
public sealed class GoogleCalendarTests : IDisposable
{
    private const string Google = "ui-api/plugins/googleCalendar/";
    /// <summary>
    /// gid and gs match the "gid:gs" argument given to the process; any other secret fails its
    /// sign-in.
    /// </summary>
    private static readonly JObject App = new() { ["clientId"] = "gid", ["clientSecret"] = "gs" };
    private readonly Process _google;
    private readonly string _googleUrl;
    private readonly TestServer _server;
    /// <summary>
    /// Redirects aren't followed and no cookie store is kept, so each hop's Location is read by
    /// hand and a cookie goes only where it is passed.
    /// </summary>
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    public GoogleCalendarTests()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up from the build output to the folder holding stubs. GetDirectoryName gives null
        // at the root, and Path.Combine then throws instead of looping.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        new[] { Path.Combine(dir, "stubs", "google_calendar.py"), "0", "gid:gs" }.ToList().ForEach(start.ArgumentList.Add);
        _google = Process.Start(start)!;
        // Blocks until the process prints its first line, which carries the URL it listens on.
        _googleUrl = _google.StandardOutput.ReadLine()!.Replace("Listening on: ", "");
        _server = new TestServer(("http.hostMap", new[] { "accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com" }.Select(a => a + "=" + _googleUrl).ToArray()));
        Assert.True(_server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        // -noadmin makes bob an ordinary user, so configure refuses him below.
        Assert.True(_server.Run("addadmin", "-u", "bob", "-p", "Other-pass2", "-noadmin"));
        Assert.True(_server.Run());
    }

    /// <summary>
    /// Expects a 302 and returns its Location as written, so a relative path from the server stays
    /// relative.
    /// </summary>
    private async Task<string> LocationAsync(string url, string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_server.Client.BaseAddress!, url));
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var response = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    // The browser's way: Google's consent page (the stand-in), the server's OAuth endpoint, the plug-in's callback.
    private async Task<string> SignInAsync(string authorizeUrl, string cookie) =>
        await LocationAsync(await LocationAsync(await LocationAsync(authorizeUrl.Replace("https://accounts.google.com", _googleUrl))), cookie);

    /// <summary>
    /// oauthuri returns Google's authorize URL. The result is where the plug-in's callback finally
    /// sends the browser.
    /// </summary>
    private async Task<string> ConnectAsync(string cookie) =>
        await SignInAsync((string)(await _server.JsonAsync(HttpMethod.Post, Google + "oauthuri", cookie))["url"], cookie);

    /// <summary>
    /// Only the device named Google Calendar counts, so timelines from other sources don't affect
    /// the counts.
    /// </summary>
    private async Task<string[]> TimelinesAsync(string cookie) =>
        (await _server.GetAsync("ui-api/myTimelines", cookie)).Where(a => (string)a["deviceDisplayName"] == "Google Calendar")
            .SelectMany(a => a["timelines"]).Select(a => (string)a["timelineKey"]).ToArray();

    private async Task<string[]> ActionUrlsAsync(string path, string cookie) =>
        (await _server.GetAsync(path, cookie)).SelectMany(a => a["actions"]).Select(a => (string)a["url"]).ToArray();

    /// <summary>
    /// Seeds calendars and events straight into the Google process, which answers 201 for each one.
    /// </summary>
    private async Task PutAsync(string path, JObject value) =>
        Assert.Equal(HttpStatusCode.Created, (await _client.PostAsync(_googleUrl + "/calendar/v3/" + path, new StringContent(value.ToString(), Encoding.UTF8, "application/json"))).StatusCode);

    /// <summary>
    /// Pass kind "date" with plain dates for an all-day event.
    /// </summary>
    private static JObject Event(string summary, string start, string end, string kind = "dateTime") =>
        new() { ["summary"] = summary, ["start"] = new JObject { [kind] = start }, ["end"] = new JObject { [kind] = end } };

    [Fact]
    public async Task AdministratorSetsUpChangesAndRemovesGoogleCalendar()
    {
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        var bob = await _server.CookieAsync("bob", "Other-pass2");
        Assert.True((await _server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin)).IsSuccessStatusCode);
        // Admin got the server role just above; bob never does, so configure is forbidden to him.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Post, Google + "configure", bob, json: App)).StatusCode);

        await _server.JsonAsync(HttpMethod.Post, Google + "configure", admin, App);
        // The stored secret differs from the posted one, yet the configure form (field 1) shows it
        // in plain.
        Assert.NotEqual("gs", (string)_server.AppSettings.GetSnapshotForGlobalScope().Get<JObject>("googleCalendar.configuration")["clientSecret"]);
        Assert.Equal("gs", (string)(await _server.GetAsync(Google + "configure", admin))["fields"]![1]!["value"]);
        Assert.Contains(Google + "remove", await ActionUrlsAsync("ui-api/plugins/connectionsConfiguration", admin));

        // A failed sign-in (a wrong secret, tried by the test connection) ends on the error page and keeps nothing.
        var test = await _server.JsonAsync(HttpMethod.Post, Google + "testconnection", admin, new JObject { ["clientId"] = "gid", ["clientSecret"] = "bad" });
        Assert.Equal("/private/administration/myConnections/error/googleCalendar", await SignInAsync((string)test["url"], admin));

        // A changed secret asks first; the confirmed change deletes every user's Google Calendar timeline.
        await ConnectAsync(bob);
        Assert.Single(await TimelinesAsync(bob));
        // A different secret only returns a warning and the editconfiguration URL. Nothing is
        // saved yet and bob's timeline stays.
        var confirm = await _server.JsonAsync(HttpMethod.Post, Google + "configure", admin, new JObject { ["clientId"] = "gid", ["clientSecret"] = "gs2" });
        Assert.Equal(Google + "editconfiguration", (string)confirm["url"]);
        Assert.NotNull((string)confirm["warning"]);
        Assert.Equal("gs", (string)(await _server.GetAsync(Google + "configure", admin))["fields"]![1]!["value"]);
        Assert.Single(await TimelinesAsync(bob));
        // Posting editconfiguration drops bob's timeline even though App carries the old secret.
        await _server.JsonAsync(HttpMethod.Post, Google + "editconfiguration", admin, App);
        Assert.Empty(await TimelinesAsync(bob));

        await ConnectAsync(bob);
        // remove clears every user's timelines and connections and brings back the configure
        // action.
        await _server.JsonAsync(HttpMethod.Post, Google + "remove", admin);
        Assert.Empty(await TimelinesAsync(bob));
        Assert.Empty(await _server.GetAsync("ui-api/plugins/myConnections", bob));
        Assert.Contains("private/administration/connections/googleCalendar/configure", await ActionUrlsAsync("ui-api/plugins/connectionsConfiguration", admin));
    }

    // The day 2026-12-10 at +01:00 (from 2026-12-09T23:00Z); a group per chosen calendar in its color, the day's
    // events at the viewer's clock, an all-day event (not on the next day); the choice and the sign-in (a refresh after a restart) are kept.
    [Fact]
    public async Task UserConnectsChoosesCalendarsAndSeesTheirEvents()
    {
        var admin = await _server.CookieAsync("admin", "Secret-pass1");
        await _server.JsonAsync(HttpMethod.Post, Google + "configure", admin, App);
        await PutAsync("users/me/calendarList", new JObject { ["id"] = "work@group", ["summary"] = "Work", ["colorId"] = "9" });
        await PutAsync("users/me/calendarList", new JObject { ["id"] = "home", ["summary"] = "Home", ["colorId"] = "2" });
        await PutAsync("calendars/work@group/events", Event("Standup", "2026-12-10T08:00:00Z", "2026-12-10T08:15:00Z"));
        // 23:30Z the evening before is 00:30 at +01:00, so it shows on the asked day at Ms(0.5).
        await PutAsync("calendars/work@group/events", Event("Early", "2026-12-09T23:30:00Z", "2026-12-10T00:00:00Z"));
        // 23:30Z is 00:30 of the next local day, so it shows only there, at Ms(24.5).
        await PutAsync("calendars/work@group/events", Event("Next day", "2026-12-10T23:30:00Z", "2026-12-11T00:00:00Z"));
        // An all-day event spans Ms(0) to Ms(24) with no offset applied and doesn't reach the next
        // day.
        await PutAsync("calendars/work@group/events", Event("Offsite", "2026-12-10", "2026-12-11", "date"));
        // 16:00+01:00 is 15:00Z and is shown at the viewer's 16:00, Ms(16).
        await PutAsync("calendars/home/events", Event("Dentist", "2026-12-10T16:00:00+01:00", "2026-12-10T17:00:00+01:00"));
        // An invitation in both calendars (the same event id) shows once.
        var invitation = Event("Review", "2026-12-10T10:00:00Z", "2026-12-10T11:00:00Z");
        invitation["id"] = "inv1";
        await PutAsync("calendars/work@group/events", invitation);
        // The same id in both calendars is listed once, under work@group.
        await PutAsync("calendars/home/events", invitation);

        Assert.Equal("/private/administration/myConnections", await ConnectAsync(admin));
        var timeline = Assert.Single(await TimelinesAsync(admin));
        Assert.Equal(new[] { "private/administration/myConnections/googleCalendar/settings", Google + "disconnect" },
            await ActionUrlsAsync("ui-api/plugins/myConnections", admin));
        var day = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero);
        // Epoch milliseconds of a clock time on the day, written as if it were UTC. For example,
        // 08:00Z seen at +3600 s becomes Ms(9).
        long Ms(double hours) => day.AddHours(hours).ToUnixTimeMilliseconds();
        async Task<string[]> DayAsync(string date = "2026-12-10")
        {
            var view = await _server.GetAsync($"ui-api/analytics/timelines/getActivities?timelineKey={timeline}&date={date}&timezoneOffsetInSeconds=3600", admin);
            return view["groups"]!.Select(a => $"{a["displayName"]} {a["color"]}")
                .Concat(view["activities"]!.OrderBy(a => (long)a["startTime"]).Select(a => $"{a["displayName"]} {a["groupId"]} {a["startTime"]}-{a["endTime"]}")).ToArray();
        }

        Assert.Equal(new[] { "Work #7BD148", "Home #D06B64", $"Offsite work@group {Ms(0)}-{Ms(24)}", $"Early work@group {Ms(0.5)}-{Ms(1)}",
            $"Standup work@group {Ms(9)}-{Ms(9.25)}", $"Review work@group {Ms(11)}-{Ms(12)}", $"Dentist home {Ms(16)}-{Ms(17)}" }, await DayAsync());
        Assert.Equal(new[] { "Work #7BD148", "Home #D06B64", $"Next day work@group {Ms(24.5)}-{Ms(25)}" }, await DayAsync("2026-12-11"));
        var form = (await _server.GetAsync(Google + "settings", admin))["fields"]![0]!;
        // Right after connecting, every calendar is chosen.
        Assert.Equal(new[] { "work@group", "home" }, form["selectedOptions"]!.Select(a => (string)a));
        // Keeping only work@group drops the Home group and Dentist. Review stays because it is
        // also in Work.
        await _server.JsonAsync(HttpMethod.Post, Google + "settings", admin, JObject.Parse("""{"calendarList":["work@group"]}"""));
        var workOnly = await DayAsync();
        Assert.Equal(new[] { "Work #7BD148", $"Offsite work@group {Ms(0)}-{Ms(24)}", $"Early work@group {Ms(0.5)}-{Ms(1)}", $"Standup work@group {Ms(9)}-{Ms(9.25)}", $"Review work@group {Ms(11)}-{Ms(12)}" }, workOnly);

        _server.Stop();
        Assert.True(_server.Run());
        form = (await _server.GetAsync(Google + "settings", admin))["fields"]![0]!;
        // The labels are read from Google again after the restart, while the choice comes from
        // storage.
        Assert.Equal(new[] { "Work", "Home" }, form["pluginAppOptions"]!.Select(a => (string)a["label"]));
        Assert.Equal(new[] { "work@group" }, form["selectedOptions"]!.Select(a => (string)a));
        Assert.Equal(workOnly, await DayAsync());

        await _server.JsonAsync(HttpMethod.Post, Google + "disconnect", admin);
        Assert.Empty(await TimelinesAsync(admin));
        // After disconnecting, only the action to connect again remains.
        Assert.Equal(new[] { Google + "oauthuri" }, await ActionUrlsAsync("ui-api/plugins/myConnections", admin));
    }

    public void Dispose()
    {
        _server.Dispose();
        _client.Dispose();
        // Killed and awaited so the process is gone before the next test starts another.
        _google.Kill();
        _google.WaitForExit();
    }
}
