/*
 * Runs one start and stop of the server. Start sets system info and default settings, builds the
 * Autofac container from the shell assembly and the enabled plug-ins, and initializes the
 * databases. It then points the settings at their database store and starts the startup services
 * in order. For addadmin, initdb, or a service that reports StartedImmediately, it stops again and
 * returns true without a web host. Otherwise it starts the web host and returns that result. Stop
 * stops the started services in reverse and releases the web host or the container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Microsoft.Extensions.Logging;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.ManicTime.Shared.PublicServer;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Server.Shell;

public class WebHostController
{
    private readonly ServerStartupArguments _startupArguments;
    private readonly GlobalAppSettings _appSettings;
    /// <summary>
    /// Holds only services whose StartAsync did not return NotStarted, so Stop stops just those.
    /// </summary>
    private readonly List<IStartupService> _startedServices = new();
    private IContainer _container;
    private IWebHost _webHost;

    public WebHostController(ServerStartupArguments startupArguments, GlobalAppSettings appSettings)
    {
        _startupArguments = startupArguments;
        _appSettings = appSettings;
    }

    public bool Start()
    {
        SystemInfo.Current = new SystemInfo(MainAssembly.Current);
        _appSettings.SetServerDefaults();
        FileServer.Initialize(_appSettings);

        var snapshot = _appSettings.GetSnapshotForGlobalScope();
        // Unset settings fall back to http, host "+", port 8080 and an empty virtual directory.
        var configuration = new WebHostConfiguration(
            snapshot.Get<string>("web.protocol") ?? "http",
            snapshot.Get<string>("web.hostName") ?? "+",
            snapshot.Get<int?>("web.port") ?? 8080,
            snapshot.Get<string>("web.virtualDir") ?? "");
        ServiceUrls.ErrorReportService = snapshot.Get<string>("serviceUrls.errorReportService");

        // Plug-ins load before the container is built, so their assemblies take part in
        // registration.
        var plugins = LoadPlugins();
        var configurator = new AutofacConfigurator()
            .WithAssembly(MainAssembly.Current)
            .WithInstance(_startupArguments)
            .WithInstance(_appSettings)
            .WithInstance(configuration);
        plugins.Each(a => configurator.WithAssembly(a));
        _container = configurator.Configure().GetInstance<IContainer>();

        // The databases are created or updated before anything uses them; then the stored settings are read.
        foreach (var initializer in _container.Resolve<IEnumerable<IDatabaseInitializer>>())
        {
            initializer.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        foreach (var documentDatabase in _container.Resolve<IEnumerable<IDocumentDatabase>>())
        {
            documentDatabase.Configure();
        }
        // The settings get their store only after every document database is configured.
        _appSettings.Storage = _container.Resolve<GlobalAppSettingsDatabase>();
        ApplicationLog.SetLogger(_container.Resolve<ILoggerFactory>());

        // For addadmin or initdb every startup service still runs before Start stops. A
        // StartedImmediately result also ends startup and skips the services after it.
        var endsAfterStartupServices = _startupArguments.AddAdmin || _startupArguments.InitDb;
        foreach (var type in ShellModule.StartupServices)
        {
            var service = (IStartupService)_container.Resolve(type);
            var result = service.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            if (result != StartupServiceStartResult.NotStarted)
            {
                _startedServices.Add(service);
            }
            if (result == StartupServiceStartResult.StartedImmediately)
            {
                endsAfterStartupServices = true;
                break;
            }
        }

        if (endsAfterStartupServices)
        {
            // No web host exists yet, so Stop disposes the container itself; returning true marks
            // the command as successful.
            Stop();
            return true;
        }

        _webHost = _container.Resolve<IWebHost>();
        _webHost.Initialize<Startup>(plugins, Array.Empty<string>());
        return _webHost.Start();
    }

    /// <summary>
    /// Loads every DLL in each enabled plug-in's root directory into the default load context,
    /// sorted by name within each directory. The Resolving handler is attached while PluginDirs is
    /// empty. It then loads a missing assembly by name from the first plug-in directory that holds
    /// a matching DLL. The lock guards PluginDirs and the handler check against concurrent calls.
    /// </summary>
    private static Assembly[] LoadPlugins()
    {
        var dirs = new PluginManager().GetInstalledPlugins().Where(a => a.State == PluginState.Enabled).Select(a => a.RootDir).ToArray();
        lock (PluginDirs)
        {
            if (PluginDirs.Count == 0)
            {
                AssemblyLoadContext.Default.Resolving += (context, name) => PluginDirs.Select(a => Path.Combine(a, name.Name + ".dll"))
                    .Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();
            }
            PluginDirs.UnionWith(dirs);
        }
        return dirs.SelectMany(a => Directory.GetFiles(a, "*.dll").Order())
            .Select(a => AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(a))).ToArray();
    }

    /// <summary>
    /// Static and shared across calls, so the Resolving handler searches every plug-in directory
    /// gathered so far.
    /// </summary>
    private static readonly HashSet<string> PluginDirs = new();

    /// <summary>
    /// Stops the started services in reverse start order. It then stops the web host, which
    /// disposes the container, or disposes the container itself when no web host started. A second
    /// call finds nothing left to stop.
    /// </summary>
    public void Stop()
    {
        _startedServices.Reverse();
        _startedServices.ForEach(a => a.StopAsync(CancellationToken.None).GetAwaiter().GetResult());
        _startedServices.Clear();

        // The web host disposes the container when it stops.
        if (_webHost != null)
        {
            _webHost.Stop();
            _webHost = null;
        }
        else
        {
            _container?.Dispose();
        }
        _container = null;
    }
}
