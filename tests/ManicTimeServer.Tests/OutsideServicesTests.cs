using System.Diagnostics;
using System.Net;
using k8s;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Database.Locking;
using Xunit;

namespace ManicTimeServer.Tests;

public class OutsideServicesTests
{
    [Theory]
    [InlineData(true, "1.5.0.0", "1.5.0.0", "0.9", "1.2")]
    [InlineData(true, "1.0.0.0", "0.9")]
    [InlineData(true, null)]
    [InlineData(false, null, "1.5.0.0")]
    public async Task VersionCheckAsksTheUpdateServerOfTheHostMapAtStart(bool enabled, string latestVersion, params string[] versions)
    {
        using var updates = StandIn.Start("update_server.py", versions);
        using var server = new TestServer(("automaticVersionCheck.enabled", enabled), ("http.hostMap", new[] { "updates.example=" + updates.Url }));
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run());
        var admin = await server.CookieAsync("admin", "Secret-pass1");

        // The check runs in the background: wait for its answer.
        JObject info = null;
        JArray queries = null;
        for (var i = 0; i < 50 && !(info != null && queries.Count > 0 == enabled && info["latestVersion"]!.Value<string>() == latestVersion); i++)
        {
            await Task.Delay(100);
            info = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/versionCheck", admin)).Content.ReadAsStringAsync());
            queries = (JArray)await updates.GetAsync("queries");
        }

        Assert.Equal(("1.0.0.0", latestVersion, true), (info["currentVersion"]!.Value<string>(), info["latestVersion"]!.Value<string>(), info["isAdmin"]!.Value<bool>()));
        // addadmin runs the startup services too: its check may have asked as well.
        Assert.Equal(enabled, queries.Count > 0);
        if (enabled)
        {
            // Last, because an earlier query may come from the addadmin run.
            var query = queries.Last();
            Assert.Equal("1.0.0.0", query["currentVersion"]!.Value<string>());
            Assert.False(string.IsNullOrEmpty(query["platform"]?.Value<string>()));
            // The query must list the runtime version this test runs on.
            Assert.Contains(Environment.Version.ToString(), query["dotNetVersions"]!.Value<string>());
        }
    }

    [Fact]
    public async Task WebErrorIsLoggedAndSentToTheErrorReportService()
    {
        var logDir = Directory.CreateTempSubdirectory().FullName;
        var service = StandIn.Start("error_report_service.py");
        using var server = new TestServer(("serviceUrls.errorReportService", service.Url), ("logging.dir", logDir));
        Assert.True(server.Run("addadmin", "-u", "admin", "-p", "Secret-pass1"));
        Assert.True(server.Run());
        var admin = await server.CookieAsync("admin", "Secret-pass1");
        Task<HttpResponseMessage> Post(string cookie)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "ui-api/errorReport") { Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = "a@b.example", ["comment"] = "hi", ["errorDetails"] = "TypeError: x is undefined",
            }) };
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            return server.Client.SendAsync(request);
        }

        // Without a cookie the post is refused, and the single report read next shows it never
        // reached the service.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(admin)).StatusCode);
        var report = Assert.Single((JArray)await service.GetAsync("reports"))!.Value<string>();
        Assert.All(new[] { "S1.0.0.0", "Javascript", "TypeError: x is undefined", "a@b.example", "hi" }, a => Assert.Contains(a, report));

        // The service down: the answer is still 200, the failure is logged.
        service.Dispose();
        Assert.Equal(HttpStatusCode.OK, (await Post(admin)).StatusCode);
        var log = await File.ReadAllTextAsync(Path.Combine(logDir, "ManicTimeServer.log"));
        Assert.Contains("Javascript error: TypeError: x is undefined", log);
        Assert.Contains("HttpRequestException", log);
        Directory.Delete(logDir, true);
    }

    [Fact]
    public async Task KubernetesLockBelongsToThisPodAndLivesWhileItsPodRuns()
    {
        using var api = StandIn.Start("kubernetes_api.py", "live=Running", "dead=Failed");
        var provider = new KubernetesDatabaseLockProvider(new KubernetesApi(new KubernetesClientConfiguration { Host = api.Url, Namespace = "mt" }));

        // A lock made by this provider names this pod; a lock naming another pod is not ours even
        // while that pod runs.
        Assert.True(provider.IsLockOwnedByMe(provider.CreateLock()));
        Assert.False(provider.IsLockOwnedByMe("{\"podName\":\"live\"}"));
        Assert.True(await provider.IsLockOwnerAliveAsync("{\"podName\":\"live\"}"));
        Assert.False(await provider.IsLockOwnerAliveAsync("{\"podName\":\"dead\"}"));
        // A pod the API does not know counts as not alive.
        Assert.False(await provider.IsLockOwnerAliveAsync("{\"podName\":\"gone\"}"));
    }

    // A stand-in of stubs/ (python3) on a free port.
    private sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// The stub's first output line is "Listening on: &lt;url&gt;", and this blocks until it is
        /// printed.
        /// </summary>
        private StandIn(Process process)
        {
            _process = process;
            Url = process.StandardOutput.ReadLine()!.Replace("Listening on: ", "");
        }

        public string Url { get; }

        public static StandIn Start(string file, params string[] args)
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the build output until a folder holding stubs/ is found.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir)!;
            }
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            // Port 0 lets the stub pick a free port; the remaining arguments go to the stub
            // itself.
            foreach (var arg in new[] { Path.Combine(dir, "stubs", file), "0" }.Concat(args))
            {
                start.ArgumentList.Add(arg);
            }
            return new StandIn(Process.Start(start));
        }

        public async Task<JToken> GetAsync(string path)
        {
            using var client = new HttpClient();
            return JToken.Parse(await client.GetStringAsync(Url + "/" + path));
        }

        public void Dispose()
        {
            // Only a running stub is killed, and the wait keeps its port from still being held
            // when the test goes on.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
