using System.Net;
using Npgsql;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace ManicTimeServer.Tests;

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
        request.Headers.Add("Min-Server-Version", "99.0");
        Assert.Equal(HttpStatusCode.PreconditionFailed, (await server.Client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task InitDbCreatesTheDatabaseAndStoredSettingsOutliveARestart()
    {
        using var server = new TestServer();
        Assert.True(server.Run("initdb"));
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Client.GetAsync(""));
        await using (var connection = new NpgsqlConnection(server.Settings.GetToken("timeline.database.connectionString").ToString()))
        {
            await connection.OpenAsync();
            Assert.Equal(1L, await new NpgsqlCommand("select count(*) from databaseregistry where name = 'Document'", connection).ExecuteScalarAsync());
        }
        Assert.True(server.Run("initdb"));

        Assert.True(server.Run());
        using (var updater = await server.AppSettings.GetUpdaterAsync(new SettingsScope("User", "7")))
        {
            updater.Update("display.language", "sl");
            await updater.CommitAsync();
        }
        server.Stop();

        Assert.True(server.Run());
        Assert.Equal("sl", server.AppSettings.GetSnapshot(new[] { SettingsScope.Global, new SettingsScope("User", "7") }).Get<string>("display.language"));
        Assert.Equal("en", server.AppSettings.GetSnapshotForGlobalScope().Get<string>("display.language"));
    }
}
