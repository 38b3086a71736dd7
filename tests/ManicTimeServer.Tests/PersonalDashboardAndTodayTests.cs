using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Xunit;

namespace ManicTimeServer.Tests;

public class PersonalDashboardAndTodayTests
{
    /// <summary>
    /// Selects the version 3 client API.
    /// </summary>
    private const string V3 = "application/vnd.manictime.v3+json";

    // Mon 11-30 and Tue 12-1 a full day, Thu 12-3 three hours (under the expected 8), Wed 12-2 work-free, Fri 12-4 nothing, Mon 12-7 a leave;
    // two of the hours of 11-30 tagged; the weekend and the work-free day without work have no status.
    [Fact]
    public async Task DashboardShowsWorkTimeWorkHistoryAndUntaggedTime()
    {
        using var server = new TestServer();
        var (admin, _) = await server.StartAsync();
        // All times are at +01:00: 8 h on 11-30, 8 h on 12-01 and 3 h on 12-03.
        await server.UploadAsync("admin", "Secret-pass1", "cu", "ManicTime/ComputerUsage", ComputerUsage(("11-30", 9, 17), ("12-01", 9, 17), ("12-03", 9, 12)));
        // The tag runs 08:00–11:00 and overlaps usage only from 09:00 to 11:00. That gives 2 h
        // tagged active time out of 3 h of tag time.
        await server.UploadAsync("admin", "Secret-pass1", "tg", "ManicTime/Tags", "groupLists: [{id: 'l1', displayName: 'Project A'}], " +
            "activities: [{id: 't1', groupListId: 'l1', startTime: '2026-11-30T08:00:00+01:00', endTime: '2026-11-30T11:00:00+01:00'}]");
        // Dates here are written month-day-year.
        await server.PostAsync("ui-api/workFreeDays/saveWorkFreeDays?dates=12-2-2026", admin);
        await server.PostAsync("ui-api/leaveType/edit?name=Vacation&color=%232b579a", admin);
        var vacation = (int)(await server.GetAsync("ui-api/leaveType/all", admin))[0]!["id"];
        Assert.True(await server.SaveLeaveAsync(1, vacation, new DateOnly(2026, 12, 7), new DateOnly(2026, 12, 7)));

        var days = (await server.GetAsync("ui-api/personal/dashboard/workHistory?dayDate=12-8-2026", admin))["days"]!
            .ToDictionary(a => ((DateTime)a["date"]).ToString("MM-dd"));
        Assert.Equal(28800, (int)days["11-30"]["workTime"]);
        // Types are 0 for a full day, 2 for under the expected hours (3 h on 12-03) and 1 for a
        // workday with nothing. The Sunday, the Saturday and the work-free Wednesday have none.
        Assert.Equal(new int?[] { null, 0, null, 2, 1, null }, new[] { "11-29", "11-30", "12-02", "12-03", "12-04", "12-05" }.Select(a => (int?)days[a]["workHistoryType"]));
        Assert.True((bool)days["12-02"]["isWorkFreeDay"]);
        Assert.Equal("Vacation", (string)days["12-07"]["leaveType"]!["name"]);

        var header = await server.GetAsync("ui-api/personal/dashboard/header?dayDate=12-4-2026", admin);
        // Actual is 8 + 8 + 3 = 19 h = 68400 s; expected is 86400 s, three 8-hour days.
        Assert.Equal((86400 - 18000, 86400), ((int)header["actualWorkTimeWeek"], (int)header["expectedWorkTimeWeek"]));
        var progress = await server.GetAsync("ui-api/personal/dashboard?dayDate=12-3-2026", admin);
        // startTime is seconds from midnight: 32400 = 09:00.
        Assert.Equal((10800, 28800, 32400), ((int)progress["activeTimeInSeconds"], (int)progress["avgWorktime"], (int)progress["startTime"]));

        var untagged = (await server.GetAsync("ui-api/personal/dashboard/untagged?dayDate=12-4-2026", admin))["days"]![0]!;
        // 28800 s active on 11-30 minus 7200 s tagged active (09–11) leaves 21600 s untagged. Tag
        // time is 10800 s, because it includes 08–09, when there was no usage.
        Assert.Equal((28800, 7200, 21600, 10800),
            ((int)untagged["activeTime"], (int)untagged["taggedActiveTime"], (int)untagged["untaggedActiveTime"], (int)untagged["taggedTime"]));
    }

    // The administrator starts at 10:00, after the required 9:30 (late), then with its own 11:00 not; bob is on leave;
    // a regular user sees only itself; the stopwatch is kept in memory only.
    [Fact]
    public async Task TodayShowsLatenessLeaveAndStopwatchesToWhoMaySeeThem()
    {
        using var server = new TestServer();
        var (admin, bob) = await server.StartAsync();
        await server.UploadAsync("admin", "Secret-pass1", "cu", "ManicTime/ComputerUsage", ComputerUsage(("12-01", 10, 12)));
        // Bob's usage is on 11-30 only, so on 12-01 he has no first activity that could be late.
        await server.UploadAsync("bob", "Other-pass2", "cb", "ManicTime/ComputerUsage", ComputerUsage(("11-30", 9, 17)));
        await server.PostAsync("ui-api/leaveType/edit?name=Sick&color=%23ff0000", bob);
        // User 2 is bob, the second user made; the leave covers 12-1 through 12-2.
        Assert.True(await server.SaveLeaveAsync(2, (int)(await server.GetAsync("ui-api/leaveType/all", bob))[0]!["id"], new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 2)));
        var token = await server.TokenAsync("admin", "Secret-pass1");
        // The stopwatch started 5 minutes ago, so a duration of about 300 s is expected. The range
        // 290–400 leaves room for the time the test takes.
        var stopwatch = JObject.Parse($"{{stopwatchState: {{tags: 'Project A', startTime: '{DateTime.Now.AddMinutes(-5):s}'}}}}");
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "api/clientState", bearer: token, accept: V3, json: stopwatch, environmentId: "e1")).StatusCode);

        const string Today = "ui-api/analytics/todayAll?dayDate=12-1-2026";
        var users = (await server.GetAsync(Today, admin))["users"]!.ToDictionary(a => (string)a["name"]);
        // 10:00 is after the required 9:30, so the admin counts as late; 10:00–12:00 gives 7200 s.
        Assert.Equal((DateTime.Parse("2026-12-01T10:00"), 7200, true, 28800), ((DateTime)users["admin"]["firstActivityTime"], (int)users["admin"]["activeTime"],
            (bool)users["admin"]["isLate"], (int)users["admin"]["expectedWorkTime"]));
        Assert.Equal("Project A", (string)users["admin"]["stopwatches"]!.Single()["tags"]);
        Assert.InRange((int)users["admin"]["stopwatches"]![0]!["duration"], 290, 400);
        Assert.Equal(("Sick", false), ((string)users["bob"]["leaveType"]!["name"], (bool)users["bob"]["isLate"]));

        // The custom setting for owner 1 moves the admin's required presence to 11:00–15:00, so
        // arriving at 10:00 is no longer late.
        var custom = Uri.EscapeDataString("[{ownerId: 1, expectedUserWorkHoursType: 1, requiredPresenceType: 3, requiredPresenceFrom: '11:00', requiredPresenceTo: '15:00'}]");
        await server.PostAsync("ui-api/generalSettings/postWorktime?shiftDayStart=0&requiredPresenceEnabled=true&requiredPresenceFrom=09:30&requiredPresenceTo=17:00" +
            "&expectedUserWorkHours=8&expectedUserWorkHoursEnabled=true&activeTimeSource=0&activeTagsType=0&customWorktimeSettingsJson=" + custom, admin);
        Assert.False((bool)(await server.GetAsync(Today + "&userIds=1", admin))["users"]!.Single()["isLate"]);
        string WorkTime(JToken settings) => $"{settings["requiredPresenceEnabled"]} {settings["requiredPresenceFrom"]}-{settings["requiredPresenceTo"]} {settings["expectedUserWorkHours"]}";
        // The general settings still show the global 09:30–17:00, with the custom rule kept apart.
        Assert.Equal("True 09:30:00-17:00:00 8", WorkTime((await server.GetAsync("ui-api/generalSettings/getWorkTime", admin))["settings"]));

        // Once this role is given to admin alone, bob sees no other user and only himself.
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        Assert.Empty((await server.GetAsync(Today + "&userIds=1", bob))["users"]!);
        Assert.Equal("bob", (string)(await server.GetAsync(Today, bob))["users"]!.Single()["name"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendAsync(HttpMethod.Get, Today)).StatusCode);

        // After a restart the settings remain, but the stopwatch, held only in memory, is gone.
        server.Stop();
        Assert.True(server.Run());
        var again = (await server.GetAsync(Today + "&userIds=1", admin))["users"]!.Single();
        Assert.Equal("True 09:30:00-17:00:00 8", WorkTime((await server.GetAsync("ui-api/generalSettings/getWorkTime", admin))["settings"]));
        Assert.Equal((DateTime.Parse("2026-12-01T10:00"), 0), ((DateTime)again["firstActivityTime"], again["stopwatches"]!.Count()));
    }

    // Intervals cut at the shifted day start (4:00); overlapping tags count once; untagged is active minus tagged.
    [Fact]
    public void UntaggedTimeSplitsDaysAtTheDayStartShift()
    {
        var day = new DateTime(2026, 12, 1);
        // Usage runs from 12-1 22:00 to 12-2 06:00. The tags 21–23 and 22–24 overlap and merge
        // into 21–24; 29–35 is 12-2 05:00–11:00.
        var result = new UntaggedTimeReportResult(UntaggedTimeReportResult.Merge(new[] { (day.AddHours(22), day.AddHours(30)) }),
            UntaggedTimeReportResult.Merge(new[] { (day.AddHours(21), day.AddHours(23)), (day.AddHours(22), day.AddHours(24)), (day.AddHours(29), day.AddHours(35)) }));
        // Start and End are seconds from the date's midnight, shown in hours. A day that starts at
        // 4:00 therefore runs to hour 28.
        string Describe(UntaggedTimeIntervalsByDate[] days) => string.Join(" ", days.Select(a => a.Date.StartDateTime().Day + ":" + string.Join(",", a.Intervals.Select(i => $"{i.Start / 3600}-{i.End / 3600}"))));
        // With the day starting at 4:00, usage splits into 1:22–28 and 2:4–6. Tagged active is the
        // overlap 22–24 and 5–6; untagged is the rest, 24–28 and 4–5.
        Assert.Equal("1:22-28 2:4-6", Describe(result.GetComputerUsageIntervalsByDate(4)));
        Assert.Equal("1:22-24 2:5-6", Describe(result.GetTaggedActiveIntervalsByDate(4)));
        Assert.Equal("1:24-28 2:4-5", Describe(result.GetUntaggedActiveIntervalsByDate(4)));
        Assert.Equal("1:21-24 2:5-11", Describe(result.GetTagIntervalsByDate(4)));
    }

    /// <summary>
    /// Every activity is at +01:00, with whole hours written as two digits.
    /// </summary>
    private static string ComputerUsage(params (string Day, int From, int To)[] days) => "groups: [{id: 'g1', displayName: 'Active', key: 'active'}], activities: [" +
        string.Join(", ", days.Select((a, i) => $"{{id: 'a{i}', groupId: 'g1', isActive: true, startTime: '2026-{a.Day}T{a.From:00}:00:00+01:00', endTime: '2026-{a.Day}T{a.To:00}:00:00+01:00'}}")) + "]";
}
