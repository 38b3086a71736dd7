using System.Net;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests;

public class UsersAndTeamsTests
{
    // Create, the activation link, rename, reset, a new address (which signs out), delete (the name is free again, a team takes it).
    [Fact]
    public async Task AnAdministratorCreatesRenamesResetsReaddressesAndDeletesAUser()
    {
        using var server = new TestServer();
        // Only admin exists, so the first created user gets id 2.
        var (admin, _) = await server.StartAsync("admin@example.com", bob: false);
        // The answer is the new user, with the activation link that SetPasswordAsync reads.
        var bob = await server.PostAsync("ui-api/users/create?username=bob@example.com&name=Bob&roleId=2", admin);
        await SetPasswordAsync(server, bob, "Secret-pass1");
        var bobCookie = await server.CookieAsync("bob@example.com", "Secret-pass1");
        Assert.Equal(HttpStatusCode.Conflict, (await server.SendAsync(HttpMethod.Post, "ui-api/users/create?username=BOB@example.com&name=B&roleId=2", admin)).StatusCode);
        Assert.Equal("Bob Content reader", Describe(await server.GetAsync("ui-api/users", admin), 2));

        await server.PostAsync("ui-api/users/renameUser?userId=2&name=Robert", admin);
        // The reset voids the old password at once and returns a new activation link.
        var reset = await server.PostAsync("ui-api/users/resetpassword?userId=2", admin);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.LoginAsync("bob@example.com", "Secret-pass1")).StatusCode);
        await SetPasswordAsync(server, reset, "Secret-pass2");
        bobCookie = await server.CookieAsync("bob@example.com", "Secret-pass2");
        // The address change must end bob's existing session.
        await server.PostAsync("ui-api/users/changeEmail?userId=2&email=Rob@Example.com", admin);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendAsync(HttpMethod.Get, "ui-api/versionCheck", bobCookie)).StatusCode);
        // Signing in works with the lower-case form of the new address.
        await server.CookieAsync("rob@example.com", "Secret-pass2");
        Assert.Equal("Robert Content reader", Describe(await server.GetAsync("ui-api/users", admin), 2));

        await server.PostAsync("ui-api/users/delete?userId=2", admin);
        Assert.Single(await server.GetAsync("ui-api/users", admin));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.LoginAsync("rob@example.com", "Secret-pass2")).StatusCode);
        // A deleted user's id is not given again to the next user.
        Assert.NotEqual(2, (int)JObject.Parse(await server.PostAsync("ui-api/users/create?username=rob@example.com&name=Rob&roleId=2", admin))["userId"]);
        // The freed name may be added to a team.
        await server.PostAsync("ui-api/teams/edit?name=Dev&selectedUsers=rob@example.com", admin);
    }

    // Create refuses a missing or non-e-mail username, an empty name and a hidden role; a regular user may manage nobody.
    [Fact]
    public async Task CreateRefusesBadInputAndRegularUsersAreForbidden()
    {
        using var server = new TestServer();
        var (admin, _) = await server.StartAsync("admin@example.com", bob: false);
        // The four queries are an empty username, a username that is not an e-mail, an empty name
        // and the hidden role 3. Each is answered with 204 rather than an error, and no user is
        // created.
        foreach (var query in new[] { "username=&name=Ann&roleId=2", "username=ann&name=Ann&roleId=2", "username=ann@example.com&name=&roleId=2", "username=ann@example.com&name=Ann&roleId=3" })
        {
            Assert.Equal(HttpStatusCode.NoContent, (await server.SendAsync(HttpMethod.Post, "ui-api/users/create?" + query, admin)).StatusCode);
        }
        Assert.Single(await server.GetAsync("ui-api/users", admin));

        await SetPasswordAsync(server, await server.PostAsync("ui-api/users/create?username=ann@example.com&name=Ann&roleId=2", admin), "Secret-pass1");
        var ann = await server.CookieAsync("ann@example.com", "Secret-pass1");
        foreach (var (method, path) in new[] { (HttpMethod.Get, "ui-api/users"), (HttpMethod.Post, "ui-api/users/create?username=eve@example.com&name=Eve&roleId=2"),
                     (HttpMethod.Post, "ui-api/users/changeEmail?userId=1&email=eve@example.com"), (HttpMethod.Get, "ui-api/teams"), (HttpMethod.Post, "ui-api/teams/saveTeam?name=T&userIds=2") })
        {
            // Ann is a regular user, so every read and every change here is 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(method, path, ann)).StatusCode);
        }
    }

    // Teams from usernames or "id;device" members; they outlive a restart; deleting a team drops its mail reports; a deleted user leaves its teams.
    [Fact]
    public async Task TeamsAreEditedSavedAndDeleted()
    {
        using var server = new TestServer();
        var (admin, _) = await server.StartAsync("admin@example.com", bob: false);
        await server.PostAsync("ui-api/users/create?username=bob@example.com&name=Bob&roleId=2", admin);
        // Members are separated by new lines and matched regardless of case; "nobody" matches no
        // user and is left out, so Dev counts 1.
        await server.PostAsync("ui-api/teams/edit?name=Dev&selectedUsers=BOB@example.com%0Anobody", admin);
        // "2;LAPTOP" makes user 2 a member on that device only. saveTeam answers with the new team
        // id as plain text.
        var qa = int.Parse(await server.PostAsync("ui-api/teams/saveTeam?name=QA&userIds=2%3BLAPTOP&userIds=1", admin));
        Assert.Equal(new[] { "Dev 1", "QA 2" }, (await server.GetAsync("ui-api/teams", admin))["teamWithUsers"]!.Select(a => $"{a["name"]} {a["count"]}"));
        // Members come back by username in the order given, with the device after ";".
        Assert.Equal(new[] { "bob@example.com;LAPTOP", "admin@example.com" }, (await server.GetAsync($"ui-api/teams/edit?teamId={qa}", admin))["users"]!.Values<string>());
        Assert.Equal("Bob Content reader Dev QA", Describe(await server.GetAsync("ui-api/users", admin), 2));

        // The updater must be committed before it is disposed, or the reports are not kept.
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            // Report "a" belongs to QA, and "b" to no team.
            updater.SetEmailReportingReports(new[] { new EmailReport { Id = "a", TeamId = qa }, new EmailReport { Id = "b" } });
            await updater.CommitAsync();
        }
        // The restart checks that the teams and reports were stored.
        server.Stop();
        Assert.True(server.Run());
        await server.PostAsync($"ui-api/teams/delete?teamId={qa}", admin);
        // Deleting QA drops only the report tied to it.
        Assert.Equal(new[] { "b" }, server.AppSettings.GetSnapshot().GetEmailReportingReports().Select(a => a.Id));

        await server.PostAsync("ui-api/users/delete?userId=2", admin);
        // The deleted user leaves Dev, which now has no members.
        Assert.Equal("Dev 0", (await server.GetAsync("ui-api/teams", admin))["teamWithUsers"]!.Select(a => $"{a["name"]} {a["count"]}").Single());
    }

    // A user only marked as deleted keeps its entries until the cleanup; with multitenancy a deleted user's leave types go with it.
    [Fact]
    public async Task TheCleanupDropsTheRolesTeamsAndLeavesOfDeletedUsers()
    {
        using var server = new TestServer(("multitenancy.enabled", true));
        var (admin, _) = await server.StartAsync("admin@example.com", bob: false);
        await server.PostAsync("ui-api/users/create?username=bob@example.com&name=Bob&roleId=2", admin);
        await SetPasswordAsync(server, await server.PostAsync("ui-api/users/create?username=ann@example.com&name=Ann&roleId=2", admin), "Secret-pass1");
        // Ann (user 3) creates her own leave type; %23 is "#" in the color.
        await server.PostAsync("ui-api/leaveType/edit?name=Vacation&color=%232b579a", await server.CookieAsync("ann@example.com", "Secret-pass1"));
        await server.PostAsync("ui-api/teams/saveTeam?name=Dev&userIds=2&userIds=3", admin);
        var leaves = Startup.Container.Resolve<LeaveDatabase>();
        // The only stored leave; after the cleanup none must be left.
        await leaves.SaveAsync(new Leave(0, 2, 1, new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 1), null, DateTime.UtcNow), default);

        // Deleting through the database alone leaves the user's roles, teams and leaves in place
        // until the cleanup below runs.
        await Startup.Container.Resolve<IUserDatabase>().DeleteAsync(2);
        await Startup.Container.Resolve<IScopedTaskRunner>().ExecuteAsync<IUserService>(a => a.RemoveAllDeletedUserReferencesAsync(default), default);
        // Ann keeps her role and team.
        Assert.Equal("Ann Content reader Dev", Describe(await server.GetAsync("ui-api/users", admin), 3));
        Assert.Equal("Dev 1", (await server.GetAsync("ui-api/teams", admin))["teamWithUsers"]!.Select(a => $"{a["name"]} {a["count"]}").Single());
        Assert.Empty(await leaves.GetAllAsync(default));

        Assert.Single(await Startup.Container.Resolve<LeaveTypeDatabase>().GetByUserAsync(3, default));
        // With multitenancy on, deleting Ann through the API removes her leave types as well.
        await server.PostAsync("ui-api/users/delete?userId=3", admin);
        Assert.Empty(await Startup.Container.Resolve<LeaveTypeDatabase>().GetByUserAsync(3, default));
    }

    // The user is the answer of create or resetpassword, with the link whose secret sets the password.
    private static async Task SetPasswordAsync(TestServer server, string user, string password)
    {
        // The secret is the last path segment of the activation link.
        var secret = new Uri((string)JObject.Parse(user)["activationLink"]!).Segments.Last();
        var response = await server.SendAsync(HttpMethod.Post, "ui-api/account/setPassword/" + secret,
            json: new JObject { ["password"] = password, ["confirmPassword"] = password, ["setPasswordType"] = 0 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    /// <summary>
    /// Gives the display name, the roles as listed and the teams in sorted order, so the text does
    /// not depend on team order.
    /// </summary>
    private static string Describe(JToken users, int userId)
    {
        var user = users.Single(a => (int)a["userId"]! == userId);
        return string.Join(" ", new[] { (string)user["displayName"] }.Concat(user["roles"]!.Values<string>()).Concat(user["teams"]!.Values<string>().Order()));
    }
}
