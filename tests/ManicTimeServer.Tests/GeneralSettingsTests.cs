using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManicTimeServer.Tests;

public class GeneralSettingsTests
{
    /// <summary>
    /// Relative to the test server's base address; each call below appends an action and its query.
    /// </summary>
    private const string G = "ui-api/generalSettings/";

    [Fact]
    public async Task PasswordPolicyAndDefaultRoleOutliveARestartAndNeedEditServerRoles()
    {
        using var server = new TestServer();
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run("addadmin", "-u", "bob", "-p", "Other-pass2"));
        Assert.True(server.Run());
        var admin = await server.CookieAsync("admin", "Secret-pass1");
        var bob = await server.CookieAsync("bob", "Other-pass2");
        // Bob keeps the default role only.
        await server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:;1&selectedUsers=admin", admin);

        // A 12-character minimum refuses Short-pw1, which has 9 characters but four character
        // groups, so only the length can fail it.
        Assert.True((await server.SendAsync(HttpMethod.Post, G + "savePasswordPolicy?minPasswordLength=12&minPasswordCharacterGroups=3", admin)).IsSuccessStatusCode);
        var change = await server.SendAsync(HttpMethod.Post, "ui-api/account/changePassword", admin,
            json: new JObject { ["oldPassword"] = "Secret-pass1", ["password"] = "Short-pw1", ["confirmPassword"] = "Short-pw1" });
        Assert.False(JObject.Parse(await change.Content.ReadAsStringAsync())["passwordSuccess"]!.Value<bool>());
        // Bob holds only the default role, so making role 7 the default gives him editContent on
        // his existing cookie, with no new sign-in.
        Assert.True((await server.SendAsync(HttpMethod.Post, G + "saveDefaultRole?roleId=7", admin)).IsSuccessStatusCode);
        Assert.Contains("editContent", await (await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", bob)).Content.ReadAsStringAsync());
        server.Stop();
        // The restart proves both settings were stored; cookies taken before it are still accepted
        // after it.
        Assert.True(server.Run());

        var policy = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, G + "getPasswordPolicy", admin)).Content.ReadAsStringAsync());
        Assert.Equal(new[] { 12, 3 }, new[] { policy["minPasswordLength"]!.Value<int>(), policy["minPasswordCharacterGroups"]!.Value<int>() });
        Assert.Contains("editContent", await (await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", bob)).Content.ReadAsStringAsync());
        // The content editor's role lacks EditServerRoles.
        foreach (var (method, path) in new[] { (HttpMethod.Get, "getPasswordPolicy"), (HttpMethod.Post, "savePasswordPolicy?minPasswordLength=6"), (HttpMethod.Post, "saveDefaultRole?roleId=1") })
        {
            // Reading the policy is refused too, not only the two saves.
            Assert.Equal(HttpStatusCode.Forbidden, (await server.SendAsync(method, G + path, bob)).StatusCode);
        }
    }

    // A translation file with a list of texts.
    [Fact]
    public async Task TranslationWithAList()
    {
        var dir = Directory.CreateTempSubdirectory("mt-translations-").FullName;
        // The array must come back as an array from getTranslation, next to the plain string
        // entry.
        await File.WriteAllTextAsync(Path.Combine(dir, "en.json"), "{\"save\": \"Save\", \"days\": [\"Mon\", \"Tue\"]}");
        using var server = new TestServer(("translations.path", dir));
        var (admin, _) = await server.StartAsync(bob: false);
        Assert.Equal(new[] { "Mon", "Tue" }, (await server.GetAsync(G + "getTranslation", admin))["days"]!.ToObject<string[]>());
    }
}
