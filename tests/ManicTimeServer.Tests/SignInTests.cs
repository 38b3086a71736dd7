using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

public class SignInTests
{
    private const string V2 = "application/vnd.manictime.v2+json";

    [Fact]
    public async Task AddAdminThenCookieSignInTokenSignInAndPasswordChange()
    {
        using var server = new TestServer();
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run());

        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(server, "admin", "wrong")).StatusCode);
        var cookie = Cookie(await Login(server, "admin", "Secret-pass1"));
        var roles = await Send(server, HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", cookie: cookie);
        Assert.Equal(true, JObject.Parse(await roles.Content.ReadAsStringAsync())["editServerRoles"]?.Value<bool>());

        var changed = await Send(server, HttpMethod.Post, "ui-api/account/changePassword", cookie: cookie,
            json: new JObject { ["oldPassword"] = "Secret-pass1", ["password"] = "Other-pass2", ["confirmPassword"] = "Other-pass2" });
        Assert.True(changed.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(server, "admin", "Secret-pass1")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(server, "admin", "Other-pass2")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(server, HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", cookie: cookie)).StatusCode);

        // The desktop client: a token for the username and password, then the API's home links with it.
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(server, "admin", "Secret-pass1")).StatusCode);
        var token = JObject.Parse(await (await Token(server, "admin", "Other-pass2")).Content.ReadAsStringAsync())["token"]!.ToString();
        var home = await Send(server, HttpMethod.Get, "api", bearer: token, accept: V2);
        Assert.Contains("manictime/timelines", await home.Content.ReadAsStringAsync());
        foreach (var bearer in new[] { null, "unknown" + token })
        {
            var refused = await Send(server, HttpMethod.Get, "api", bearer: bearer, accept: V2);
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
        var admin = Cookie(await Login(server, "admin", "Secret-pass1"));
        var bob = Cookie(await Login(server, "bob@example.com", "Bobs-pass1"));
        Assert.Equal(HttpStatusCode.OK, (await Send(server, HttpMethod.Get, "ui-api/roles", cookie: bob)).StatusCode);

        // Bob stays a content reader only: the regular user's role (the default) cannot edit roles.
        await Send(server, HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", cookie: admin);
        await Send(server, HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;2&selectedUsers=bob@example.com", cookie: admin);
        server.Stop();
        Assert.True(server.Run());

        Assert.Equal(HttpStatusCode.Forbidden, (await Send(server, HttpMethod.Get, "ui-api/roles", cookie: bob)).StatusCode);
        var reader = JObject.Parse(await (await Send(server, HttpMethod.Get, "ui-api/roles/edit?roleId=Server:;2", cookie: admin)).Content.ReadAsStringAsync());
        Assert.Equal(new[] { "bob@example.com" }, reader["users"]!.ToObject<string[]>());
        var bobsRoles = JObject.Parse(await (await Send(server, HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", cookie: bob)).Content.ReadAsStringAsync());
        Assert.Equal(new[] { "viewTimelines" }, bobsRoles.Properties().Select(a => a.Name));
    }

    internal static Task<HttpResponseMessage> Login(TestServer server, string username, string password) =>
        Send(server, HttpMethod.Post, "ui-api/account/login", json: new JObject { ["username"] = username, ["password"] = password });

    private static Task<HttpResponseMessage> Token(TestServer server, string username, string password) =>
        server.Client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));

    internal static string Cookie(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
    }

    internal static Task<HttpResponseMessage> Send(TestServer server, HttpMethod method, string path, string cookie = null, string bearer = null,
        string accept = null, JObject json = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        if (bearer != null) request.Headers.Add("Authorization", "Bearer " + bearer);
        if (accept != null) request.Headers.Add("Accept", accept);
        if (json != null) request.Content = new StringContent(json.ToString(), Encoding.UTF8, "application/json");
        return server.Client.SendAsync(request);
    }
}
