using System.Net;
using Npgsql;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>
/// Covers startup: version headers, plug-in static files, initdb and how stored settings are kept
/// and moved.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task ServerStartsAndAnswersWithItsVersionHeaders()
    {
        using var server = new TestServer();
        Assert.True(server.Run());

        var request = new HttpRequestMessage(HttpMethod.Get, "api");
        request.Headers.Add("Accept", "application/vnd.manictime.v2+json");
        var response = await server.Client.SendAsync(request);
        Assert.True(response.Headers.Contains("Server-Version"));
        Assert.True(response.Headers.Contains("ManicTime-Env-EnvironmentId"));

        request = new HttpRequestMessage(HttpMethod.Get, "");
        // A client that asks for at least version 99.0 is refused with 412.
        request.Headers.Add("Min-Server-Version", "99.0");
        Assert.Equal(HttpStatusCode.PreconditionFailed, (await server.Client.SendAsync(request)).StatusCode);
    }

    // A loaded plug-in's wwwroot (written here into the test's copy of Plugins/zoom) is served under its id; a path that is
    // no file there answers the plug-in's index with its base; a plug-in without one leaves the path to the web application.
    [Fact]
    public async Task PluginStaticFilesAreServedUnderThePluginsId()
    {
        // The files go into the build output's copy of the plug-in, so the finally block deletes
        // them before other tests run.
        var wwwroot = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Plugins", "zoom", "wwwroot")).FullName;
        try
        {
            File.WriteAllText(Path.Combine(wwwroot, "index.html"), "<base href=\"/\">zoom");
            File.WriteAllText(Path.Combine(wwwroot, "app.js"), "zoom()");
            using var server = new TestServer();
            Assert.True(server.Run());
            Assert.Equal("zoom()", await server.Client.GetStringAsync("zoom/app.js"));
            // The index's base href "/" is rewritten to the plug-in's path, "/zoom/".
            Assert.Equal("<base href=\"/zoom/\">zoom", await server.Client.GetStringAsync("zoom/some/page"));
            Assert.Contains("<title>ManicTime Server</title>", await server.Client.GetStringAsync("googlecalendar/x"));
        }
        finally
        {
            Directory.Delete(wwwroot, true);
        }
    }

    [Fact]
    public async Task InitDbCreatesTheDatabaseAndStoredSettingsOutliveARestart()
    {
        using var server = new TestServer();
        Assert.True(server.Run("initdb"));
        // initdb does not leave the server listening, so a request fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Client.GetAsync(""));
        await using (var connection = new NpgsqlConnection(server.Settings.GetToken("timeline.database.connectionString").ToString()))
        {
            await connection.OpenAsync();
            Assert.Equal(1L, await new NpgsqlCommand("select count(*) from databaseregistry where name = 'Document'", connection).ExecuteScalarAsync());
        }
        // A second initdb on an existing database must still succeed.
        Assert.True(server.Run("initdb"));

        Assert.True(server.Run());
        using (var updater = await server.AppSettings.GetUpdaterAsync(new SettingsScope("User", "7")))
        {
            updater.Update("display.language", "sl");
            await updater.CommitAsync();
        }
        server.Stop();

        Assert.True(server.Run());
        // User 7's scope, read over the global one, gives "sl", while the global value stays "en".
        Assert.Equal("sl", server.AppSettings.GetSnapshot(new[] { SettingsScope.Global, new SettingsScope("User", "7") }).Get<string>("display.language"));
        Assert.Equal("en", server.AppSettings.GetSnapshotForGlobalScope().Get<string>("display.language"));
    }

    [Fact]
    public async Task LegacyServerAndUserSettingsMoveToTheGlobalSettings()
    {
        using var server = new TestServer();
        Assert.True(server.Run("initdb"));
        await using (var connection = new NpgsqlConnection(server.Settings.GetToken("timeline.database.connectionString").ToString()))
        {
            await connection.OpenAsync();
            // Legacy ServerSettings and UserSettings documents are written straight into the
            // table, and the next start must move them into the global settings.
            await new NpgsqlCommand("""
                insert into document (documenttype, id, owner, timestamp, updatedutctime, content) values
                ('ServerSettings', '0', null, null, now(), '{"minPasswordLength":12}'),
                ('UserSettings', '5', '5', '1-0000000a', now(), '{"tagKeyShortcuts":[{"key":"a","tags":"meeting"}]}')
                """, connection).ExecuteNonQueryAsync();
        }

        Assert.True(server.Run());
        Assert.Equal(12, server.AppSettings.GetSnapshotForGlobalScope().GetPasswordPolicyMinLength());
        Assert.Equal("meeting", server.AppSettings.GetSnapshot(new[] { SettingsScope.Global, new SettingsScope("User", "5") }).GetTaggingKeyShortcuts().Single(a => a.Key == 'a').Tags);
    }
}
