using System.Net;
using System.Net.Sockets;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Server.Shell;
using Xunit;

namespace ManicTimeServer.Tests;

public class StartTests
{
    [Fact]
    public async Task ServerStartsAndAnswersWithItsVersionHeaders()
    {
        var port = FreePort();
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings().Update("web.hostName", "127.0.0.1").Update("web.port", port)));
        var controller = new WebHostController(new ServerStartupArguments(Array.Empty<string>(), null), appSettings);

        Assert.True(controller.Start());
        try
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api");
            request.Headers.Add("Accept", "application/vnd.manictime.v2+json");
            var response = await client.SendAsync(request);

            Assert.True(response.Headers.Contains("Server-Version"));
            Assert.True(response.Headers.Contains("ManicTime-Env-EnvironmentId"));

            request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/");
            request.Headers.Add("Min-Server-Version", "99.0");
            Assert.Equal(HttpStatusCode.PreconditionFailed, (await client.SendAsync(request)).StatusCode);
        }
        finally
        {
            controller.Stop();
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
