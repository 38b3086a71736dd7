using System.Net;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests;

public class ClientSettingsAndLicenseTests
{
    private const string L = "ui-api/license";

    [Fact]
    public async Task TrialLicenceReachesTheClientSettingsUnderANewETagAndOutlivesARestart()
    {
        using var server = new TestServer();
        var (cookie, _) = await server.StartAsync(bobIsAdmin: false);
        var token = await server.TokenAsync("admin", "Secret-pass1");
        var first = await ClientSettingsAsync(server, token);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var etag = first.Headers.ETag!.Tag;
        // Sending the first response's ETag back as If-None-Match gets 304 while nothing has
        // changed.
        Assert.Equal(HttpStatusCode.NotModified, (await ClientSettingsAsync(server, token, etag)).StatusCode);

        await server.SendAsync(HttpMethod.Post, L, cookie, json: new JObject { ["licenseType"] = "trial" });
        var changed = await ClientSettingsAsync(server, token, etag);
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        // The licence is part of the client settings, so changing it replaces the tag and the old
        // If-None-Match now gets 200.
        Assert.NotEqual(etag, changed.Headers.ETag!.Tag);
        Assert.Equal("trial", JObject.Parse(await changed.Content.ReadAsStringAsync())["Settings"]!["licensing"]!["license"]!.ToString());
        server.Stop();
        Assert.True(server.Run());

        Assert.Equal("trial", (await LicenseAsync(server, cookie))!["licenseType"]!.ToString());
        // The tag issued after the licence change still matches after the restart, so an unchanged
        // client gets 304.
        Assert.Equal(HttpStatusCode.NotModified, (await ClientSettingsAsync(server, token, changed.Headers.ETag.Tag)).StatusCode);
    }

    [Fact]
    public async Task ProfilesApplyToEveryoneTheUserAndItsTeamsOnly()
    {
        using var server = new TestServer();
        await server.StartAsync(bobIsAdmin: false);
        // The users and teams are set up through the container's databases, not through the web
        // API.
        var users = await Startup.Container.Resolve<IUserDatabase>().GetAllUsersAsync();
        var (admin, bob) = (users.Single(a => a.Username == "admin").UserId, users.Single(a => a.Username == "bob").UserId);
        var teams = Startup.Container.Resolve<TeamDatabase>();
        var bobsTeam = await teams.SaveAsync(new Team { Name = "Bob's", Members = new[] { new TeamMember(bob, null) } });
        var adminsTeam = await teams.SaveAsync(new Team { Name = "Admin's", Members = new[] { new TeamMember(admin, "PC") } });
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetClientSettings(new ClientSettings("{\"general\":{\"a\":1,\"b\":1}}", true, null, new[]
            {
                new ClientSettingsProfile("everyone", null, null, "{\"general\":{\"everyone\":1}}", true),
                new ClientSettingsProfile("bob", new[] { bob }, null, "{\"general\":{\"b\":2}}", true),
                new ClientSettingsProfile("bob's team", null, new[] { bobsTeam.TeamId }, "{\"general\":{\"bobsTeam\":1}}", true),
                new ClientSettingsProfile("admin's team", null, new[] { adminsTeam.TeamId }, "{\"general\":{\"adminsTeam\":1}}", true),
            }));
            await updater.CommitAsync();
        }

        var response = await ClientSettingsAsync(server, await server.TokenAsync("bob", "Other-pass2"));
        var general = (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["Settings"]!["general"];
        // The base keys come first, then the profiles in order. Bob's profile overrides b to 2 in
        // place, the everyone and bob's team profiles add keys, and admin's team adds nothing for
        // bob.
        Assert.Equal(new[] { "a:1", "b:2", "everyone:1", "bobsTeam:1" }, general!.Properties().Select(a => a.Name + ":" + a.Value));
    }

    [Fact]
    public async Task TheCheckRefusesAnyKeyAndALicenceWithoutAKeyIsNotStored()
    {
        using var server = new TestServer();
        var (cookie, _) = await server.StartAsync(bobIsAdmin: false);
        var check = await server.SendAsync(HttpMethod.Get, L + "/check?licenseName=Acme&licenseKey=ABCD-1234", cookie);
        Assert.Equal("Invalid license key", JObject.Parse(await check.Content.ReadAsStringAsync())["errorMessage"]!.ToString());

        // The key is stored as given even though the check refuses it; quantity and upgrade date
        // come back empty.
        await server.SendAsync(HttpMethod.Post, L, cookie, json: new JObject { ["licenseType"] = "license", ["licenseName"] = "Acme", ["licenseKey"] = "ABCD-1234" });
        var license = await LicenseAsync(server, cookie);
        Assert.Equal(new[] { "license", "Acme", "ABCD-1234", "", "" },
            new[] { "licenseType", "licenseName", "licenseKey", "quantity", "freeUpgradeExpirationDate" }.Select(a => license![a]!.ToString()));

        // A blank key removes the stored licence, so the GET answers with an empty body.
        await server.SendAsync(HttpMethod.Post, L, cookie, json: new JObject { ["licenseType"] = "license", ["licenseName"] = "Acme", ["licenseKey"] = " " });
        Assert.Null(await LicenseAsync(server, cookie));
    }

    private static Task<HttpResponseMessage> ClientSettingsAsync(TestServer server, string token, string etag = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "api/clientsettings");
        request.Headers.Add("Authorization", "Bearer " + token);
        request.Headers.Add("Accept", "application/vnd.manictime.v3+json");
        // The header is only sent when a tag is given; without it the full settings come back.
        if (etag != null) request.Headers.Add("If-None-Match", etag);
        return server.Client.SendAsync(request);
    }

    private static async Task<JObject> LicenseAsync(TestServer server, string cookie)
    {
        var body = await (await server.SendAsync(HttpMethod.Get, L, cookie)).Content.ReadAsStringAsync();
        // An empty body means no licence is stored; JObject.Parse would throw on it.
        return body.Length == 0 ? null : JObject.Parse(body);
    }
}
