using System.ComponentModel.DataAnnotations;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.TimeSheet;
using Xunit;

namespace ManicTimeServer.Tests;

public class TimesheetReportTests
{
    private const string V3 = "application/vnd.manictime.v3+json";
    private const string Timesheet = "ui-api/analytics/timesheet";

    private static async Task<(string Admin, string Bob)> StartWithTagsAsync(TestServer server, params (string Tags, string Notes, string Start, int Duration)[] activities)
    {
        var (admin, bob) = await server.StartAsync();
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        async Task<JObject> SendAsync(string path, string json) => JObject.Parse(await (await server.SendAsync(HttpMethod.Post, path, bearer: token, accept: V3,
            json: TestServer.Parse(json), environmentId: "dev1")).Content.ReadAsStringAsync());
        var timeline = await SendAsync("api/timelines", "{schema: {name: 'ManicTime/Tags'}}");
        string lastChangeId = null;
        foreach (var (tags, notes, start, duration) in activities)
        {
            lastChangeId = (string)(await SendAsync($"api/timelines/{timeline["timelineKey"]}/activities", JsonConvert.SerializeObject(new
            {
                expectedLastChangeId = lastChangeId, values = new { name = tags, notes, timeInterval = new { start, duration } },
            })))["lastChangeId"];
        }

        return (admin, bob);
    }

    private static async Task<(HttpStatusCode, string)> GetAsync(TestServer server, string cookie, string query)
    {
        var response = await server.SendAsync(HttpMethod.Get, Timesheet + "?" + query, cookie);
        return (response.StatusCode, (await response.Content.ReadAsStringAsync()).Replace("\r\n", "\n"));
    }

    // Rows by tags with day totals and notes, the filter, rounding, a range without tags; saved timesheets are the user's own, over a restart.
    [Fact]
    public async Task TimesheetSumsTagTimeAndSavedTimesheetsAreKept()
    {
        using var server = new TestServer();
        var (admin, bob) = await StartWithTagsAsync(server, ("Client A, Design", "Home page", "2026-12-07T09:00:00+01:00", 3600),
            ("Client B, Support", null, "2026-12-08T10:00:00+01:00", 2700));
        const string Week = "from=12-7-2026&to=12-9-2026&groupBy=0&totalBy=1&includeNotes=true";

        Assert.Equal((HttpStatusCode.OK, "Tags\tNotes\t2026-12-07\t2026-12-08\t2026-12-09\tTotal\n" +
            "Client A, Design\tHome page\t1:00\t\t\t1:00\nClient B, Support\t\t\t0:45\t\t0:45\nTotal\t\t1:00\t0:45\t\t1:45\n"), await GetAsync(server, admin, Week));
        Assert.Equal((HttpStatusCode.OK, "Tags\tNotes\t2026-12-07\t2026-12-08\t2026-12-09\tTotal\nClient A, Design\tHome page\t1:00\t\t\t1:00\nTotal\t\t1:00\t\t\t1:00\n"),
            await GetAsync(server, admin, Week + "&filter=%22Client A%22"));
        Assert.Contains("\nClient B, Support\t", (await GetAsync(server, admin, Week + "&filter=support and not design")).Item2);
        Assert.Equal(HttpStatusCode.BadRequest, (await GetAsync(server, admin, Week + "&filter=(client")).Item1);
        Assert.Equal(HttpStatusCode.NoContent, (await GetAsync(server, admin, "from=12-14-2026&to=12-20-2026&groupBy=0&totalBy=1")).Item1);
        Assert.Equal(HttpStatusCode.NoContent, (await GetAsync(server, bob, Week)).Item1);
        Assert.EndsWith("\nTotal\t\t1:00\t1:00\t\t2:00\n", (await GetAsync(server, admin, Week + "&enableRounding=true&roundAccuracyInSeconds=3600&roundType=1")).Item2);
        Assert.Equal((HttpStatusCode.OK, "Tag 1\tUser\tTotal\nClient A\t\t1:00\n\tadmin\t1:00\nClient B\t\t0:45\n\tadmin\t0:45\nTotal\t\t1:45\n"),
            await GetAsync(server, admin, "from=12-7-2026&to=12-9-2026&groupBy=1,6&totalBy=0"));

        var saved = JObject.Parse(await (await server.SendAsync(HttpMethod.Post, Timesheet + "/saveTimesheet", admin,
            json: JObject.Parse("{name: 'Weekly', groupBy: '0', totalBy: 1}"))).Content.ReadAsStringAsync());
        var daily = JObject.Parse(await (await server.SendAsync(HttpMethod.Post, Timesheet + "/saveTimesheet", admin,
            json: JObject.Parse("{name: 'Daily', groupBy: '1'}"))).Content.ReadAsStringAsync());
        await server.SendAsync(HttpMethod.Post, Timesheet + "/saveTimesheet", bob, json: JObject.Parse("{name: 'Bob', groupBy: '6'}"));
        Assert.Equal(HttpStatusCode.Conflict, (await server.SendAsync(HttpMethod.Post, Timesheet + "/saveTimesheet", bob,
            json: JObject.Parse($"{{timesheetId: {saved["timesheetId"]}, name: 'Bob', groupBy: '6'}}"))).StatusCode);
        await server.SendAsync(HttpMethod.Post, $"{Timesheet}/deleteTimesheet?timesheetId={daily["timesheetId"]}", bob);
        server.Stop();
        Assert.True(server.Run());
        admin = await server.CookieAsync("admin", "Secret-pass1");
        async Task<string[]> NamesAsync(string cookie) =>
            JArray.Parse(await (await server.SendAsync(HttpMethod.Get, Timesheet + "/getSavedTimesheets", cookie)).Content.ReadAsStringAsync())
                .Select(a => $"{a["name"]} {a["groupBy"]} {a["totalBy"]}").ToArray();
        Assert.Equal(new[] { "Weekly 0 1", "Daily 1 0" }, await NamesAsync(admin));
        Assert.Equal(new[] { "Bob 6 0" }, await NamesAsync(await server.CookieAsync("bob", "Other-pass2")));
        await server.SendAsync(HttpMethod.Post, $"{Timesheet}/deleteTimesheet?timesheetId={saved["timesheetId"]}", admin);
        Assert.Equal(new[] { "Daily 1 0" }, await NamesAsync(admin));
    }

    // Days start at 4:00: the hours of the day trim an activity; week totals start on the first day of the week (Monday), days of the week filter.
    [Fact]
    public async Task HoursOfDayDayStartShiftAndWeekTotals()
    {
        using var server = new TestServer(("display.dayStartShift", 4), ("general.firstDayOfWeek", 1));
        var (admin, _) = await StartWithTagsAsync(server, ("Late", null, "2026-12-10T02:00:00+01:00", 3600), ("Evening", null, "2026-12-13T20:00:00+01:00", 7200),
            ("Morning", null, "2026-12-14T08:30:00+01:00", 3600));
        const string Range = "from=12-9-2026&to=12-15-2026&groupBy=0";

        Assert.Equal("Tags\t2026-12-07\t2026-12-14\tTotal\nEvening\t2:00\t\t2:00\nLate\t1:00\t\t1:00\nMorning\t\t1:00\t1:00\nTotal\t3:00\t1:00\t4:00\n",
            (await GetAsync(server, admin, Range + "&totalBy=2")).Item2);
        Assert.Equal("Tags\tTotal\nEvening\t1:00\nMorning\t0:30\nTotal\t1:30\n", (await GetAsync(server, admin, Range + "&totalBy=0&hoursOfDay=9,21")).Item2);
        Assert.Equal("Tags\t2026-12-09\tTotal\nLate\t1:00\t1:00\nTotal\t1:00\t1:00\n", (await GetAsync(server, admin, Range + "&totalBy=1&daysOfWeek=3")).Item2);
    }

    [Theory]
    [InlineData("client a", true)]
    [InlineData("\"a, design\"", true)]
    [InlineData("HOME", true)]
    [InlineData("support", false)]
    [InlineData("not support", true)]
    [InlineData("design not home", false)]
    [InlineData("support or design and home", true)]
    [InlineData("(support or design) and not home", false)]
    [InlineData("support or not (design)", false)]
    [InlineData("NOT not design", true)]
    public void FilterMatchesTagsAndNotes(string filter, bool expected)
    {
        var activity = new TimeSheetActivity { Tags = new[] { "Client A", "Design" }, Notes = "Home page" };
        Assert.Equal(expected, new QueryToActivityMatcher(new MTGrammarWrapper(), filter).IsSatisfiedBy(activity));
    }

    [Theory]
    [InlineData("(client")]
    [InlineData("client)")]
    [InlineData("client or")]
    [InlineData("and client")]
    [InlineData("\"client")]
    public void FilterThatDoesNotParseIsRefused(string filter) =>
        Assert.Throws<ValidationException>(() => new QueryToActivityMatcher(new MTGrammarWrapper(), filter));

    [Fact]
    public void RoundingRoundsEachWayAndNeverToZeroWhenAsked()
    {
        int Round(RoundingOption option, int seconds, bool neverToZero = false) => new TimeSheetRounding(true, 900, option, neverToZero).Round(seconds);
        Assert.Equal((900, 1800, 900), (Round(RoundingOption.Nearest, 1349), Round(RoundingOption.Nearest, 1350), Round(RoundingOption.Down, 1799)));
        Assert.Equal((1800, 900, 0), (Round(RoundingOption.Up, 901), Round(RoundingOption.Up, 900), Round(RoundingOption.Nearest, 400)));
        Assert.Equal((900, 0), (Round(RoundingOption.Down, 60, true), Round(RoundingOption.Down, 0, true)));
        Assert.Equal(1349, new TimeSheetRounding(false, 900, RoundingOption.Up, false).Round(1349));
    }
}
