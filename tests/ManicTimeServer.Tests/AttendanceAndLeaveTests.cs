using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Shared;
using Xunit;

namespace ManicTimeServer.Tests;

public class AttendanceAndLeaveTests
{
    // A group a user (GroupByUnit.User); ShowAll (2) also groups by user but counts leave days as absent too.
    private const string Attendance = "ui-api/analytics/attendance?from=11-30-2026&to=12-4-2026&groupBy=0&attendanceFilter=";

    // Computer usage on Mon, Tue and Thu (and the Saturday before); Wed is work-free, Fri is a leave: 4 work days, 3 active, then the leave
    // instead of an absence; the details' totals count the work days only. Deleting the type deletes the leave; a regular user sees nothing
    // of the administrator's; all of it outlives a restart.
    [Fact]
    public async Task AttendanceCountsWorkFreeDaysAndLeavesAndOutlivesARestart()
    {
        using var server = new TestServer();
        var (admin, bob) = await server.StartAsync();
        await server.UploadComputerUsageAsync(new DateTime(2026, 11, 28), new DateTime(2026, 11, 30), new DateTime(2026, 12, 1), new DateTime(2026, 12, 3));

        Assert.Equal("true", await server.PostAsync("ui-api/workFreeDays/saveWorkFreeDays?dates=12-2-2026", admin));
        // One bad date in the list refuses the whole list with 400, and the check below shows that
        // 12-3 was not saved either.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays?dates=12-3-2026%0A13-45-2026", admin)).StatusCode);
        Assert.Equal("12-2-2026", (string)(await server.GetAsync("ui-api/workFreeDays", admin))["workFreeDays"]);
        // Before any leave: Mon, Tue and Thu are active, Fri is absent and Wed is work-free,
        // giving 3 active of 4 work days.
        Assert.Equal(new[] { "3 1 0 4" }, Counts(await server.GetAsync(Attendance.Replace("groupBy=0", "groupBy=2") + "3", admin)));
        Assert.Equal(Counts(await server.GetAsync(Attendance + "3", admin)), Counts(await server.GetAsync(Attendance + "1", admin)));
        await server.PostAsync("ui-api/teams/saveTeam?name=Dev&userIds=1", admin);
        var qa = await server.PostAsync("ui-api/teams/saveTeam?name=QA&userIds=1", admin);
        string[] Teams(JToken attendance) => attendance["items"]!.Select(a => (string)a["groupName"]).ToArray();
        // A user in two teams appears once under each team when grouped by team.
        Assert.Equal(new[] { "Dev", "QA" }, Teams(await server.GetAsync(Attendance.Replace("groupBy=0", "groupBy=1") + "3", admin)).Order());
        Assert.Equal(new[] { "QA" }, Teams(await server.GetAsync(Attendance.Replace("groupBy=0", "groupBy=1") + "3&teamId=" + qa, admin)));

        await server.PostAsync("ui-api/leaveType/edit?name=Vacation&color=%232b579a", admin);
        await server.PostAsync("ui-api/leaveType/edit?name=Sick&color=%23ff0000", admin);
        var sick = (await server.GetAsync("ui-api/leaveType/all", admin)).Single(a => (string)a["name"] == "Sick");
        // Editing with an id renames the type; without an id a new type is added.
        await server.PostAsync($"ui-api/leaveType/edit?id={sick["id"]}&name=Illness&color=%23ff0000", admin);
        Assert.Equal(new[] { "Illness", "Vacation" }, (await server.GetAsync("ui-api/leaveType/all", admin)).Select(a => (string)a["name"]).Order());
        var vacation = (int)(await server.GetAsync("ui-api/leaveType/all", admin)).Single(a => (string)a["name"] == "Vacation")["id"];
        // The leave runs Friday to Sunday, but only Friday lies in the queried range and is a work
        // day.
        Assert.True(await server.SaveLeaveAsync(1, vacation, new DateOnly(2026, 12, 4), new DateOnly(2026, 12, 6)));

        // Friday moves from absent to leave, and the work-day total stays 4.
        Assert.Equal(new[] { "3 0 1 4" }, Counts(await server.GetAsync(Attendance + "3", admin)));
        // Once Friday is a leave the user has no absence, so filter 1 drops the user while filter
        // 2 keeps it.
        Assert.Empty(Counts(await server.GetAsync(Attendance + "1", admin)));
        Assert.Single(Counts(await server.GetAsync(Attendance + "2", admin)));
        var details = (await server.GetAsync(Attendance.Replace("?", "/getDetails?") + "3&userIds=1&singleUserDetails=true", admin))["items"]!;
        // Wednesday had no usage, so it reads as absent but stays a work-free day.
        Assert.Equal(new[] { "active", "active", "workFree absent", "active", "Vacation" }, details.Select(Describe));
        var header = (await server.GetAsync(Attendance.Replace("?", "/getDetails?").Replace("11-30", "11-28") + "3&userIds=1&singleUserDetails=true", admin))["header"]!;
        // Counted from Saturday 11-28 there are still 4 work days, since weekends are no work
        // days. The Saturday's usage counts as 1 active work-free day.
        Assert.Equal("4 3 0 1 1", $"{header["totalWorkdays"]} {header["totalActiveWorkdays"]} {header["totalAbsentWorkdays"]} {header["totalActiveWorkFreeDays"]} {header["totalLeaveDays"]}");

        // confirmDelete only reports how many leaves use the type: 1 here, 0 after the delete. The
        // leave still counts after the restart.
        Assert.Equal("1", await server.PostAsync($"ui-api/leaveType/confirmDelete?id={vacation}", admin));
        // Only admin stays in that role, so bob's later calls are those of a regular user.
        await server.PostAsync("ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays?dates=12-5-2026", bob)).StatusCode);
        Assert.Empty(Counts(await server.GetAsync(Attendance + "3&userIds=1", bob)));

        server.Stop();
        Assert.True(server.Run());
        Assert.Equal("12-2-2026", (string)(await server.GetAsync("ui-api/workFreeDays", admin))["workFreeDays"]);
        Assert.Equal(new[] { "3 0 1 4" }, Counts(await server.GetAsync(Attendance + "3", admin)));
        await server.PostAsync($"ui-api/leaveType/delete?id={vacation}", admin);
        Assert.Equal("0", await server.PostAsync($"ui-api/leaveType/confirmDelete?id={vacation}", admin));
        Assert.Equal(new[] { "3 1 0 4" }, Counts(await server.GetAsync(Attendance + "3", admin)));
    }

    // A leave that overlaps another of the user's is refused; nobody saves a leave for someone else; with multitenancy each user has its own types.
    [Fact]
    public async Task OverlappingAndOthersLeavesAreRefusedAndTypesArePerTenant()
    {
        using var server = new TestServer(("multitenancy.enabled", true));
        var (admin, bob) = await server.StartAsync();
        Assert.True(await server.SaveLeaveAsync(1, 7, new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 3)));
        // A leave's ends are inclusive, so sharing 12-3 with the saved leave is an overlap.
        // Starting on 12-4, as below, is not.
        Assert.False(await server.SaveLeaveAsync(1, 7, new DateOnly(2026, 12, 3), new DateOnly(2026, 12, 8)));
        Assert.True(await server.SaveLeaveAsync(1, 7, new DateOnly(2026, 12, 4), new DateOnly(2026, 12, 8)));
        // Saving a leave for user 1 as user 2 throws rather than returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.SaveLeaveAsync(1, 7, new DateOnly(2026, 12, 20), new DateOnly(2026, 12, 20), asUserId: 2));

        await server.PostAsync("ui-api/leaveType/edit?name=Vacation&color=%232b579a", admin);
        await server.PostAsync("ui-api/leaveType/edit?name=Holiday&color=%232b579a", bob);
        Assert.Equal("Vacation", (string)(await server.GetAsync("ui-api/leaveType/all", admin)).Single()["name"]);
        var holiday = (await server.GetAsync("ui-api/leaveType/all", bob)).Single();
        Assert.Equal("Holiday", (string)holiday["name"]);
        // Asking for another tenant's type by its id gives an empty body.
        Assert.Equal("", await (await server.SendAsync(HttpMethod.Get, $"ui-api/leaveType?id={holiday["id"]}", admin)).Content.ReadAsStringAsync());
    }

    // Weekends and work-free days are no work days; "until today" stops at today; a duration needs both ends.
    [Fact]
    public void RangeServiceTellsWorkDaysWeekendsAndWorkFreeDays()
    {
        var range = new RangeService(new[] { new Date(2026, 12, 2), new Date(2026, 12, 5) });
        var (from, to) = (new Date(2026, 11, 30), new Date(2026, 12, 6));
        Assert.Equal(7, range.GetAllDays(from, to, false).Length);
        // 12-2 is work-free and 12-5 and 12-6 are the weekend, which leaves four work days.
        Assert.Equal(new[] { 30, 1, 3, 4 }, range.GetWorkDays(from, to, false).Select(a => a.Day));
        Assert.Equal(new[] { 5, 6 }, range.GetWeekendDays(from, to).Select(a => a.Day));
        // A work-free day that falls on a Saturday is still listed as work-free.
        Assert.Equal(new[] { 2, 5 }, range.GetWorkFreeDays(from, to).Select(a => a.Day));
        // With the last flag set the range stops at today, so a range reaching three days ahead
        // yields only today.
        Assert.Equal(new[] { DateTime.Today }, range.GetAllDays(Date.Today, new Date(DateTime.Today.AddDays(3)), true));
        Assert.Empty(range.GetAllDays(to, from, false));
        // The duration is end minus start in the same unit: 10800 - 7200 = 3600.
        Assert.Equal(3600, RangeService.GetDuration(7200, 10800));
        Assert.Null(RangeService.GetDuration(null, 10800));
    }

    /// <summary>
    /// Each row reads "active absent leave total", e.g. "3 1 0 4".
    /// </summary>
    private static string[] Counts(JToken attendance) => attendance["items"]!
        .Select(a => $"{a["activeWorkdayCount"]} {a["absentWorkdayCount"]} {a["leaveWorkdaysCount"]} {a["totalWorkdayCount"]}").ToArray();

    /// <summary>
    /// A work-free day reports the user's status. On other days a leave takes precedence over the
    /// status.
    /// </summary>
    private static string Describe(JToken day) => (bool)day["isWorkFreeDay"]! ? "workFree " + Status(day["users"]![0]!)
        : day["leaveTypesWithUsers"]!.HasValues ? (string)day["leaveTypesWithUsers"]![0]!["type"]!["name"] : Status(day["users"]![0]!);

    private static string Status(JToken user) => (AttendanceStatus)(int)user["attendanceStatus"]! == AttendanceStatus.Active ? "active" : "absent";
}
