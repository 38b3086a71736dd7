/*
 * Serves as the process entry point. It parses the command line and builds the settings from a
 * JSON file and environment variables. It then dispatches on the command: it runs the web host in
 * a console, runs a one-off addadmin or initdb pass, or manages the Windows service. The exit code
 * is 0 on success and 1 on failure, including any exception, whose text goes to the console
 * writer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.CommandLineParser;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;

namespace Server.Shell;

public static class Program
{
    /// <summary>
    /// This file is read from the application directory unless MANICTIME_SETTINGS_FILE names
    /// another path.
    /// </summary>
    public const string SettingsFileName = "ManicTimeServer.json";

    /// <summary>
    /// CreateAppSettings reads environment variables whose names start with this prefix as
    /// settings.
    /// </summary>
    public const string SettingsEnvironmentPrefix = "ManicTime__";

    public static int Main(string[] args)
    {
        // A Windows service starts in the system folder: the web root and settings are found beside the program.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // Without a command the parameters come first.
        var parsed = CommandLineParser.Parse(args.FirstOrDefault()?.StartsWith("-") == true ? args.Prepend("").ToArray() : args);
        // If parsing gave null, the comparison is false and the console writer keeps its default
        // output.
        if (parsed?.Parameters.GetValueOrDefault(CommandLineParser.ConsoleOutputParam.Name) == "json")
        {
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        }

        // Only the raw args starting with "--" reach the web host, so the empty command prepended
        // for parsing never gets there.
        var startupArguments = new ServerStartupArguments(args, parsed);
        var appSettings = CreateAppSettings();
        var controller = new WebHostController(startupArguments, appSettings);

        try
        {
            // Commands match case-insensitively, and an empty command, including one from a null
            // parse result, runs in the console. The service commands require
            // OperatingSystem.IsWindows. On other systems they fall through to the case that
            // reports them as Windows only.
            switch (startupArguments.Command.ToLowerInvariant())
            {
                case "":
                    return RunInConsole(controller);
                case "addadmin":
                case "initdb":
                    // Start returns after the startup services have run for these two commands,
                    // without starting a web host.
                    return controller.Start() ? 0 : 1;
                case "service" when OperatingSystem.IsWindows():
                    WindowsServiceHelper.Initialize(appSettings);
                    WindowsServiceHelper.Run(controller);
                    return 0;
                case "install" when OperatingSystem.IsWindows():
                    WindowsServiceHelper.Initialize(appSettings);
                    return WindowsServiceHelper.Install() ? 0 : 1;
                case "uninstall" when OperatingSystem.IsWindows():
                    WindowsServiceHelper.Initialize(appSettings);
                    return WindowsServiceHelper.Uninstall() ? 0 : 1;
                case "start" when OperatingSystem.IsWindows():
                    WindowsServiceHelper.Initialize(appSettings);
                    return WindowsServiceHelper.Start() ? 0 : 1;
                case "stop" when OperatingSystem.IsWindows():
                    WindowsServiceHelper.Initialize(appSettings);
                    return WindowsServiceHelper.Stop() ? 0 : 1;
                case "service" or "install" or "uninstall" or "start" or "stop":
                    ConsoleWriter.Error($"The command '{startupArguments.Command}' is for Windows only.");
                    return 1;
                default:
                    ConsoleWriter.Error($"Unknown command '{startupArguments.Command}'. Commands: service, install, uninstall, start, stop, addadmin -u NAME [-p PASSWORD], initdb.");
                    return 1;
            }
        }
        catch (Exception e)
        {
            ConsoleWriter.Error(e.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Adds the settings file and then the prefixed environment variables as read-only sources. The
    /// file path comes from MANICTIME_SETTINGS_FILE when it is set.
    /// </summary>
    public static GlobalAppSettings CreateAppSettings()
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(MemorySettingsSource.FromFile(Environment.GetEnvironmentVariable("MANICTIME_SETTINGS_FILE") ?? Path.Combine(Paths.ApplicationDir, SettingsFileName)));
        appSettings.AddReadOnlySource(MemorySettingsSource.FromEnvironment(SettingsEnvironmentPrefix));
        return appSettings;
    }

    /// <summary>
    /// Returns 1 at once if the server fails to start. Otherwise it blocks until SIGINT or SIGTERM,
    /// then stops the controller and returns 0.
    /// </summary>
    private static int RunInConsole(WebHostController controller)
    {
        if (!controller.Start())
        {
            return 1;
        }

        // Ctrl+C or SIGTERM stop the server; the process ends after it has stopped.
        using var stopped = new ManualResetEventSlim();
        void OnSignal(PosixSignalContext context)
        {
            // Cancelling the signal's default action keeps the runtime from ending the process, so
            // the code after Wait can stop the server.
            context.Cancel = true;
            stopped.Set();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        stopped.Wait();

        controller.Stop();
        return 0;
    }
}
