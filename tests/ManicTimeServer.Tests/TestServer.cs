using System.Net;
using System.Net.Sockets;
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
            .Update("activityReport.database.connectionString", connectionString);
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
