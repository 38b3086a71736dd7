using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Host.CommandLineParser;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Server.Shell;
using Xunit;

// The server's start keeps static state (Startup.Container): one server at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManicTimeServer.Tests;

// The server on a free local port, on a database of its own on the PostgreSQL server of MANICTIME_TEST_PG (a superuser;
// the server creates the database, Dispose drops it).
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// This is the media type of the v2 timeline API that UploadAsync speaks.
    /// </summary>
    private const string V2 = "application/vnd.manictime.v2+json";

    /// <summary>
    /// This connection string is used when MANICTIME_TEST_PG is not set.
    /// </summary>
    public static readonly string Admin = Environment.GetEnvironmentVariable("MANICTIME_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";

    /// <summary>
    /// The name uses 12 lowercase hex characters of a new GUID, so it needs no quoting in the drop
    /// statement and differs for each instance.
    /// </summary>
    private readonly string _database = "mt_test_" + Guid.NewGuid().ToString("N")[..12];
    private readonly int _port = FreePort();
    private WebHostController _controller;

    public TestServer(params (string Key, object Value)[] settings)
    {
        var connectionString = new NpgsqlConnectionStringBuilder(Admin) { Database = _database }.ConnectionString;
        // Both databases point at the same per-test database.
        Settings = new DynamicSettings()
            .Update("web.hostName", "127.0.0.1")
            .Update("web.port", _port)
            .Update("timeline.database.connectionString", connectionString)
            .Update("activityReport.database.connectionString", connectionString)
            .Update("automaticVersionCheck.enabled", false);
        // Caller settings are applied after the defaults, so a caller's key overrides the default.
        Settings = settings.Aggregate(Settings, (a, s) => a.Update(s.Key, s.Value));
        // With UseCookies off, the client keeps no cookies of its own. Each request carries only
        // the Cookie header it is given, so one client can act as several users.
        Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };
    }

    public DynamicSettings Settings { get; }

    public HttpClient Client { get; }

    public GlobalAppSettings AppSettings { get; private set; }

    // Without a command the server keeps running until Stop.
    public bool Run(params string[] args)
    {
        // A new GlobalAppSettings on each Run means a restart reads Settings afresh.
        AppSettings = new GlobalAppSettings();
        AppSettings.AddReadOnlySource(new MemorySettingsSource(Settings));
        _controller = new WebHostController(new ServerStartupArguments(args, CommandLineParser.Parse(args)), AppSettings);
        return _controller.Start();
    }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string cookie = null, string bearer = null, string accept = null,
        JToken json = null, string environmentId = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        if (bearer != null) request.Headers.Add("Authorization", "Bearer " + bearer);
        if (accept != null) request.Headers.Add("Accept", accept);
        if (environmentId != null) request.Headers.Add("ManicTime-Env-EnvironmentId", environmentId);
        // The body's content type follows Accept, so a versioned Accept also sends a versioned
        // body.
        if (json != null) request.Content = new StringContent(json.ToString(), Encoding.UTF8, accept ?? "application/json");
        return Client.SendAsync(request);
    }

    public Task<HttpResponseMessage> LoginAsync(string username, string password) =>
        SendAsync(HttpMethod.Post, "ui-api/account/login", json: new JObject { ["username"] = username, ["password"] = password });

    public async Task<string> CookieAsync(string username, string password) => Cookie(await LoginAsync(username, password));

    private static string Cookie(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Only the name=value part of the single Set-Cookie header is kept. Single throws if the
        // login sets more than one cookie.
        return response.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
    }

    public Task<HttpResponseMessage> RequestTokenAsync(string username, string password) =>
        Client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password,
        }));

    public async Task<string> TokenAsync(string username, string password)
    {
        var response = await RequestTokenAsync(username, password);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"];
    }

    // addadmin admin and (unless bob is false) bob, an administrator too unless bobIsAdmin is false, then the server; their cookies.
    public async Task<(string Admin, string Bob)> StartAsync(string admin = "admin", bool bob = true, bool bobIsAdmin = true)
    {
        Assert.True(Run("addadmin", "-u", admin, "-p", "Secret-pass1"));
        if (bob)
        {
            Assert.True(bobIsAdmin ? Run("addadmin", "-u", "bob", "-p", "Other-pass2") : Run("addadmin", "-u", "bob", "-p", "Other-pass2", "-noadmin"));
        }

        Assert.True(Run());
        // Bob's cookie is null when bob is not created.
        return (await CookieAsync(admin, "Secret-pass1"), bob ? await CookieAsync("bob", "Other-pass2") : null);
    }

    // Times as they are written, with their offsets (JToken.Parse would turn them into this machine's DateTimes).
    public static JToken Parse(string json) =>
        JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    public async Task<JToken> JsonAsync(HttpMethod method, string path, string cookie, JToken json = null)
    {
        var response = await SendAsync(method, path, cookie, json: json);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        return Parse(await response.Content.ReadAsStringAsync());
    }

    public Task<JToken> GetAsync(string path, string cookie) => JsonAsync(HttpMethod.Get, path, cookie);

    public async Task<string> PostAsync(string path, string cookie)
    {
        var response = await SendAsync(HttpMethod.Post, path, cookie);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    // The user's v2 timeline of the device, published, with one update ({body} beside the update keys), once its report holds it.
    public async Task UploadAsync(string user, string password, string key, string schema, string body, string device = null)
    {
        var token = await TokenAsync(user, password);
        // The database id is derived from the key. For example, key "cu" gives "cu-db".
        var publish = Parse($"{{timelineKey: '{key}', name: 'T', timelineType: {{typeName: '{schema}'}}, updateState: {{updateKey: 'u1'}}, clientEnvironment: {{databaseId: '{key}-db'}}}}");
        if (device != null) publish["clientEnvironment"]!["deviceDisplayName"] = device;
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "api/timelines", bearer: token, accept: V2, json: publish)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, $"api/timelines/{key}/activityUpdates", bearer: token, accept: V2,
            json: Parse($"{{timelineKey: '{key}', currentUpdateKey: 'u1', newUpdateKey: 'u2', {body}}}"))).StatusCode);
        // The wait is for the report to reach the timeline's last change, up to 20 s, so callers
        // can read reports straight after.
        var timeline = await Startup.Container.Resolve<ITimelineService>().GetTimelineAsync(key, default);
        Assert.NotNull(await Startup.Container.Resolve<ReportService>().WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(20), default));
    }

    // The admin's computer usage, 9:00 to 17:00 (+01:00) on each day.
    public Task UploadComputerUsageAsync(params DateTime[] days) => UploadAsync("admin", "Secret-pass1", "cu", "ManicTime/ComputerUsage",
        "groups: [{id: 'g1', displayName: 'Active', key: 'active'}], activities: [" + string.Join(", ", days.Select((a, i) =>
            $"{{id: 'a{i}', groupId: 'g1', isActive: true, startTime: '{a:yyyy-MM-dd}T09:00:00+01:00', endTime: '{a:yyyy-MM-dd}T17:00:00+01:00'}}")) + "]");

    // No controller records leaves: LeaveService saves it as the user asUserId (by default the leave's own user) would.
    public async Task<bool> SaveLeaveAsync(int userId, int typeId, DateOnly from, DateOnly to, int? asUserId = null)
    {
        // The user set on RequestStore lives only as long as this scope.
        using var scope = Startup.Container.BeginLifetimeScope();
        // Single throws if no user has that id.
        scope.Resolve<RequestStore>().User = (await scope.Resolve<IUserDatabase>().GetAllUsersAsync()).Single(a => a.UserId == (asUserId ?? userId));
        return await scope.Resolve<LeaveService>().TrySaveAsync(new Leave(0, userId, typeId, from, to, null, DateTime.UtcNow), default);
    }

    public void Stop()
    {
        // After the first call _controller is null, so Stop and Dispose can both run it.
        _controller?.Stop();
        _controller = null;
    }

    public void Dispose()
    {
        Stop();
        Client.Dispose();
        // Pooled connections of this process are closed first. "with (force)" ends any sessions
        // still open on the database.
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(Admin);
        connection.Open();
        new NpgsqlCommand($"drop database if exists {_database} with (force)", connection).ExecuteNonQuery();
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is then released for the
        // server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
