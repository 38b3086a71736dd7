using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>
/// Covers sign-in by cookie and by token, password changes, and roles that persist in storage.
/// </summary>
public class SignInTests
{
    private const string V2 = "application/vnd.manictime.v2+json";

    [Fact]
    public async Task AddAdminThenCookieSignInTokenSignInAndPasswordChange()
    {
        using var server = new TestServer();
        // Run with a command only performs it; the plain Run afterwards starts the server.
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run());

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.LoginAsync("admin", "wrong")).StatusCode);
        var cookie = await server.CookieAsync("admin", "Secret-pass1");
        var roles = await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", cookie: cookie);
        Assert.Equal(true, JObject.Parse(await roles.Content.ReadAsStringAsync())["editServerRoles"]?.Value<bool>());

        var changed = await server.SendAsync(HttpMethod.Post, "ui-api/account/changePassword", cookie: cookie,
            json: new JObject { ["oldPassword"] = "Secret-pass1", ["password"] = "Other-pass2", ["confirmPassword"] = "Other-pass2" });
        Assert.True(changed.IsSuccessStatusCode);
        // After the change, only the new password signs in, and the cookie issued before it is
        // refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.LoginAsync("admin", "Secret-pass1")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.LoginAsync("admin", "Other-pass2")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", cookie: cookie)).StatusCode);

        // The desktop client: a token for the username and password, then the API's home links with it.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.RequestTokenAsync("admin", "Secret-pass1")).StatusCode);
        var token = await server.TokenAsync("admin", "Other-pass2");
        var home = await server.SendAsync(HttpMethod.Get, "api", bearer: token, accept: V2);
        Assert.Contains("manictime/timelines", await home.Content.ReadAsStringAsync());
        // A missing bearer and an unknown one both get 401, with a body that points to
        // manictime/token.
        foreach (var bearer in new[] { null, "unknown" + token })
        {
            var refused = await server.SendAsync(HttpMethod.Get, "api", bearer: bearer, accept: V2);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Contains("manictime/token", await refused.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task RolesEditedByAnAdministratorOutliveARestartAndAMissingPermissionIsForbidden()
    {
        using var server = new TestServer();
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run("addadmin", "-u", "bob@example.com", "-p", "Bobs-pass1"));
        Assert.True(server.Run());
        var admin = await server.CookieAsync("admin", "Secret-pass1");
        var bob = await server.CookieAsync("bob@example.com", "Bobs-pass1");
        // Before any role edit, bob may still read the roles.
        Assert.Equal(HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Get, "ui-api/roles", cookie: bob)).StatusCode);

        // Bob stays a content reader only: the regular user's role (the default) cannot edit roles.
        await server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", cookie: admin);
        await server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;2&selectedUsers=bob@example.com", cookie: admin);
        // The restart shows that the role assignments come from storage.
        server.Stop();
        Assert.True(server.Run());

        Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(HttpMethod.Get, "ui-api/roles", cookie: bob)).StatusCode);
        var reader = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/roles/edit?roleId=Server:;2", cookie: admin)).Content.ReadAsStringAsync());
        Assert.Equal(new[] { "bob@example.com" }, reader["users"]!.ToObject<string[]>());
        var bobsRoles = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", cookie: bob)).Content.ReadAsStringAsync());
        // viewTimelines is the only permission left to bob.
        Assert.Equal(new[] { "viewTimelines" }, bobsRoles.Properties().Select(a => a.Name));
    }
}
