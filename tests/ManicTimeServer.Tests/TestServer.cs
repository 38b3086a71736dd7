using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.CommandLineParser;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Server.Shell;
using Xunit;

// The server's start keeps static state (Startup.Container): one server at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManicTimeServer.Tests;

/// <summary>
/// The server started through its own start classes on a free local port, on a database of its own on the PostgreSQL
/// server of MANICTIME_TEST_PG (a superuser; the database is created by the server and dropped at the end).
/// </summary>
public sealed class TestServer : IDisposable
{
    public static readonly string Admin = Environment.GetEnvironmentVariable("MANICTIME_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";

    private readonly string _database = "mt_test_" + Guid.NewGuid().ToString("N")[..12];
    private readonly int _port = FreePort();
    private WebHostController _controller;

    public TestServer(params (string Key, object Value)[] settings)
    {
        var connectionString = new NpgsqlConnectionStringBuilder(Admin) { Database = _database }.ConnectionString;
        Settings = new DynamicSettings()
            .Update("web.hostName", "127.0.0.1")
            .Update("web.port", _port)
            .Update("timeline.database.connectionString", connectionString)
            .Update("activityReport.database.connectionString", connectionString)
            .Update("automaticVersionCheck.enabled", false);
        Settings = settings.Aggregate(Settings, (a, s) => a.Update(s.Key, s.Value));
        Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };
    }

    public DynamicSettings Settings { get; }

    public HttpClient Client { get; }

    /// <summary>The settings of the running server.</summary>
    public GlobalAppSettings AppSettings { get; private set; }

    /// <summary>Runs the program with the command line; without a command the server keeps running until <see cref="Stop"/>.</summary>
    public bool Run(params string[] args)
    {
        AppSettings = new GlobalAppSettings();
        AppSettings.AddReadOnlySource(new MemorySettingsSource(Settings));
        _controller = new WebHostController(new ServerStartupArguments(args, CommandLineParser.Parse(args)), AppSettings);
        return _controller.Start();
    }

    /// <summary>A request with the login cookie, the bearer token, the Accept media type (also the body's, else JSON) and the device's id as given.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string cookie = null, string bearer = null, string accept = null,
        JObject json = null, string environmentId = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        if (bearer != null) request.Headers.Add("Authorization", "Bearer " + bearer);
        if (accept != null) request.Headers.Add("Accept", accept);
        if (environmentId != null) request.Headers.Add("ManicTime-Env-EnvironmentId", environmentId);
        if (json != null) request.Content = new StringContent(json.ToString(), Encoding.UTF8, accept ?? "application/json");
        return Client.SendAsync(request);
    }

    /// <summary>The web UI's login.</summary>
    public Task<HttpResponseMessage> LoginAsync(string username, string password) =>
        SendAsync(HttpMethod.Post, "ui-api/account/login", json: new JObject { ["username"] = username, ["password"] = password });

    /// <summary>The cookie of a successful login.</summary>
    public async Task<string> CookieAsync(string username, string password) => Cookie(await LoginAsync(username, password));

    private static string Cookie(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
    }

    /// <summary>The desktop client's token request (OAuth password grant).</summary>
    public Task<HttpResponseMessage> TokenAsync(string username, string password) =>
        Client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));

    public void Stop()
    {
        _controller?.Stop();
        _controller = null;
    }

    public void Dispose()
    {
        Stop();
        Client.Dispose();
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(Admin);
        connection.Open();
        new NpgsqlCommand($"drop database if exists {_database} with (force)", connection).ExecuteNonQuery();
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
