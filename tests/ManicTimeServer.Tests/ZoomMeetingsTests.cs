using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

public sealed class ZoomMeetingsTests : IDisposable
{
    private readonly Process _zoom;
    private readonly string _zoomUrl;
    private readonly TestServer _server;
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    public ZoomMeetingsTests()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        new[] { Path.Combine(dir, "stubs", "zoom_oauth.py"), "0", "zu-7", "zid:zs" }.ToList().ForEach(start.ArgumentList.Add);
        _zoom = Process.Start(start)!;
        _zoomUrl = _zoom.StandardOutput.ReadLine()!.Replace("Listening on: ", "");
        // api.zoom.us is mapped as well, because the meetings are read from the API host.
        _server = new TestServer(("http.hostMap", new[] { "zoom.us=" + _zoomUrl, "api.zoom.us=" + _zoomUrl }));
        Assert.True(_server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(_server.Run());
    }

    private async Task<string> LocationAsync(string url, string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_server.Client.BaseAddress!, url));
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return (await _client.SendAsync(request)).Headers.Location!.OriginalString;
    }

    /// <summary>
    /// Goes straight to the Zoom process to create or move meetings, without the server.
    /// </summary>
    private async Task<HttpStatusCode> ZoomAsync(HttpMethod method, string path, JObject meeting) =>
        (await _client.SendAsync(new HttpRequestMessage(method, _zoomUrl + path) { Content = new StringContent(meeting.ToString(), Encoding.UTF8, "application/json") })).StatusCode;

    /// <summary>
    /// The duration is 10 minutes, so Early ends at Ms(0, 40).
    /// </summary>
    private static JObject Meeting(string topic, string start) => new() { ["topic"] = topic, ["start_time"] = start, ["duration"] = 10, ["agenda"] = "About " + topic };

    /// <summary>
    /// The day view gives local wall-clock times at the asked offset, counted as if they were UTC.
    /// For example, 23:30Z becomes 00:30 at +01:00, which is Ms(0, 30).
    /// </summary>
    private static long Ms(int hour, int minute) => new DateTimeOffset(2026, 12, 10, hour, minute, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    // 31 meetings of the day and one the day before, read in two pages with the day's times at +01:00; the day view reads on
    // after a restart (Zoom rotates refresh tokens: the new one was stored) and stores nothing (a moved meeting leaves the day).
    [Fact]
    public async Task ConnectedUsersMeetingsAreReadLiveIntoTheDayView()
    {
        var cookie = await _server.CookieAsync("admin", "Secret-pass1");
        await _server.JsonAsync(HttpMethod.Post, "ui-api/plugins/zoom/configure", cookie, new JObject { ["clientId"] = "zid", ["clientSecret"] = "zs" });
        var authorize = (string)(await _server.JsonAsync(HttpMethod.Post, "ui-api/plugins/zoom/oauthuri", cookie))["url"];
        var toServer = await LocationAsync(authorize.Replace("https://zoom.us", _zoomUrl));
        Assert.Equal("/private/administration/myConnections", await LocationAsync(await LocationAsync(toServer), cookie));

        // At +01:00, Late starts at 23:30 on 12-9 and is outside the day, while Early starts at
        // 00:30 on 12-10 and is inside it; with the 30 below that makes 31.
        Assert.Equal(HttpStatusCode.Created, await ZoomAsync(HttpMethod.Post, "/v2/users/zu-7/meetings", Meeting("Late", "2026-12-09T22:30:00Z")));
        Assert.Equal(HttpStatusCode.Created, await ZoomAsync(HttpMethod.Post, "/v2/users/zu-7/meetings", Meeting("Early", "2026-12-09T23:30:00Z")));
        for (var i = 0; i < 30; i++)
        {
            // Meeting i starts at 8 + i/4 hours and (i % 4) × 15 minutes UTC. For M29 that is
            // 15:15Z, shown as 16:15.
            Assert.Equal(HttpStatusCode.Created, await ZoomAsync(HttpMethod.Post, "/v2/users/zu-7/meetings", Meeting("M" + i, $"2026-12-10T{8 + i / 4:00}:{i % 4 * 15:00}:00Z")));
        }

        var user = (await _server.GetAsync("ui-api/analytics/timelines/getTimelines", cookie))["users"]!.Single();
        var timeline = user["environments"]!.Single()["timelines"]!.Single();
        Assert.Equal("ManicTime/Zoom", (string)timeline["timelineTypeName"]);
        var day = "ui-api/analytics/timelines/getActivities?date=2026-12-10&timezoneOffsetInSeconds=3600&timelineKey=" + timeline["timelineKey"];

        var result = await _server.GetAsync(day, cookie);
        var group = result["groups"]!.Single();
        Assert.Equal(("Zoom", "#95BA89"), ((string)group["displayName"], (string)group["color"]));
        // The answer's order is not fixed, so the activities are sorted by start.
        var activities = result["activities"]!.OrderBy(a => (long)a["startTime"]).ToArray();
        Assert.Equal(31, activities.Length);
        Assert.All(activities, a => Assert.Equal((string)group["groupId"], (string)a["groupId"]));
        Assert.Equal(("Early", "About Early", Ms(0, 30), Ms(0, 40)), ((string)activities[0]["displayName"], (string)activities[0]["textData"],
            (long)activities[0]["startTime"], (long)activities[0]["endTime"]));
        Assert.Equal(("M29", Ms(16, 15)), ((string)activities[30]["displayName"], (long)activities[30]["startTime"]));

        // Reading after the restart works only if the rotated refresh token was stored.
        _server.Stop();
        Assert.True(_server.Run());
        // Once the meeting has moved to 12-11, Early must be gone from the day. This shows the day
        // is read live from Zoom and not from a stored copy.
        Assert.Equal(HttpStatusCode.NoContent, await ZoomAsync(HttpMethod.Patch, "/v2/meetings/80000000001", new JObject { ["start_time"] = "2026-12-11T09:00:00Z" }));
        activities = (await _server.GetAsync(day, cookie))["activities"]!.ToArray();
        Assert.Equal(30, activities.Length);
        Assert.DoesNotContain(activities, a => (string)a["displayName"] == "Early");
    }

    public void Dispose()
    {
        _server.Dispose();
        _client.Dispose();
        _zoom.Kill();
        _zoom.WaitForExit();
    }
}
