/*
 * Builds and runs the ASP.NET Core web host, choosing http.sys on Windows (except under the USP
 * host environment) and Kestrel elsewhere. Initialize must run first: it shares the Autofac
 * container and extra controller assemblies with Startup, picks authentication from a settings
 * snapshot, and builds the host. Start then makes sure the URL reservation exists, running netsh
 * elevated when it does not, before starting the host and publishing the listening URL into the
 * global settings. Stop and Dispose shut the host down and dispose the shared container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings.ConfigurationSource;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AuthenticationSchemes = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes;
using IContainer = Autofac.IContainer;

namespace Oblatix.ManicTime.Server.Hosting;

public class AspNetWebListenerWebHost : Web.IWebHost
{
	/// <summary>
	/// Native error code matched in RunNetSh; when the elevated netsh launch fails with it, the
	/// exception is logged but not echoed to the console.
	/// </summary>
	private const Int32 Win32ErrorCanceledByUser = 1223;
	private readonly ServerStartupArguments _startupArguments;
	private readonly WebHostConfiguration _configuration;
	private readonly IContainer _container;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ServerSettingsScopesAccessor _serverSettingsScopesAccessor;
	/// <summary>
	/// Null until Initialize builds it and again after Stop, which is how Initialize detects a
	/// second call and Stop detects that there is nothing to do.
	/// </summary>
	private Microsoft.AspNetCore.Hosting.IWebHost _webHost;

	public String Url { get; private set; }

	public AspNetWebListenerWebHost(ServerStartupArguments startupArguments, WebHostConfiguration configuration, IContainer container,
		GlobalAppSettings globalAppSettings, ServerSettingsScopesAccessor serverSettingsScopesAccessor)
	{
		_startupArguments = startupArguments;
		_configuration = configuration;
		_container = container;
		_globalAppSettings = globalAppSettings;
		_serverSettingsScopesAccessor = serverSettingsScopesAccessor;
	}

	public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<String> configurationFiles)
		where TStartup : class
	{
		// Throws on a second call while a built host is still held.
		if (_webHost != null)
		{
			throw new InvalidOperationException("Host already started.");
		}

		_globalAppSettings.ScopesAccessor = _serverSettingsScopesAccessor;

		Startup.Container = _container;

		if (additionalControllerAssemblies != null)
		{
			additionalControllerAssemblies.Each(Startup.ApplicationParts.Add);
		}

		var settingsSnapshot = _globalAppSettings.GetSnapshot();

		var authenticationType = settingsSnapshot.AuthenticationType();
		var webHostBuilder = WebHost.CreateDefaultBuilder(_startupArguments.CommandLineArguments);

		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && HostEnvironment.Type != HostEnvironmentType.USP)
		{
			// Use http.sys web server
			webHostBuilder = webHostBuilder.UseHttpSys(a =>
			{
				if (authenticationType.EqualsIgnoringCase("Windows") && !settingsSnapshot.DemoEnabled())
				{
					// Each configured protocol name is parsed case-insensitively, and unknown
					// names become None, so they add nothing to the OR. For example, ["negotiate",
					// "bogus"] gives Negotiate. If no protocol list exists, the `??` applies to
					// the whole `Negotiate | NTLM` expression, because `|` binds tighter than
					// `??`.
					a.Authentication.Schemes = settingsSnapshot.AuthenticationProtocols()?.Select(g => Enum.TryParse(g, true, out AuthenticationSchemes c)
							? c
							: AuthenticationSchemes.None).Aggregate(AuthenticationSchemes.None, (i, c) => i | c) ??
					                           AuthenticationSchemes.Negotiate | AuthenticationSchemes.NTLM;
					a.Authentication.AllowAnonymous = false;
					ApplicationLog.WriteInfo($"Authentication configured: HttpSys, Windows [{a.Authentication.Schemes}]");
				}
				else
				{
					a.Authentication.Schemes = AuthenticationSchemes.None;
					ApplicationLog.WriteInfo("Authentication configured: HttpSys, ManicTime");
				}
			});

			// Sets the content root to the working directory only when the default builder left it
			// empty.
			if (string.IsNullOrEmpty(webHostBuilder.GetSetting(WebHostDefaults.ContentRootKey)))
			{
				webHostBuilder = webHostBuilder.UseContentRoot(Directory.GetCurrentDirectory());
			}
		}
		else
		{
			ApplicationLog.WriteInfo("Authentication configured: Kestrel, ManicTime");
		}

		if (HostEnvironment.Type != HostEnvironmentType.USP)
		{
			webHostBuilder = webHostBuilder.UseUrls(
				$"{_configuration.Protocol}://{_configuration.HostName}:{_configuration.PortNumber}/{(_configuration.VirtualDir == string.Empty ? string.Empty : _configuration.VirtualDir + "/")}");
		}

		// The global settings source is inserted at index 0, and later configuration sources
		// override earlier ones, so it has the lowest precedence.
		_webHost = webHostBuilder.UseWebRoot(FileServer.ContentFolder)
			.ConfigureAppConfiguration(a => { a.Sources.Insert(0, new GlobalAppSettingsConfigurationSource(_globalAppSettings)); })
			.ConfigureLogging((a, c) =>
			{
				c.AddFileLogger(_globalAppSettings, "ManicTimeServer");
			})
			.UseStartup<TStartup>()
			.Build();

		// The logger factory can only be read once Build has produced the service provider.
		ApplicationLog.SetLogger(_webHost.Services.GetService<ILoggerFactory>());
	}

	/// <summary>
	/// Returns true when the host may start. Under USP, or when the URL is already reservable,
	/// nothing is changed. Off Windows an unregistered URL means failure. Otherwise netsh commands
	/// are built and run.
	/// </summary>
	private Boolean Configure()
	{
		if (HostEnvironment.Type == HostEnvironmentType.USP)
		{
			return true;
		}

		var state = GetHttpConfigurationState();

		if (state == HttpConfigurationState.Registered)
		{
			return true;
		}

		if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			return false;
		}

		var commands = new List<String>();

		if (state == HttpConfigurationState.Conflict)
			commands.Add(
				$"http delete urlacl {(_configuration.Protocol == "https" ? "http" : "https")}://+:{_configuration.PortNumber}/");

		commands.Add($"http add urlacl {_configuration.Protocol}://+:{_configuration.PortNumber}/ user=\"{WindowsIdentity.GetCurrent().Name}\"");

		return RunNetSh(commands);
	}

	/// <summary>
	/// Writes the commands to a temp file and runs "netsh -f" on it through the shell with the
	/// runas verb, so netsh runs elevated. Waiting for exit before the finally block keeps the file
	/// alive until netsh has read it. Success means exit code 0.
	/// </summary>
	private Boolean RunNetSh(List<String> commands)
	{
		var tempFile = Path.GetTempFileName();

		File.WriteAllLines(tempFile, commands);

		try
		{
			var info = new ProcessStartInfo
			{
				Verb = "runas",
				Arguments = "-f \"" + tempFile + "\"",
				FileName = "netsh",
				UseShellExecute = true
			};

			ConsoleWriter.Info("Updating URL reservation...");

			foreach (var c in commands)
			{
				ConsoleWriter.Info(c);
			}

			try
			{
				using var process = Process.Start(info);

				// Process.Start can return null when shell execution starts no new process.
				if (process == null)
				{
					return false;
				}

				process.WaitForExit();

				if (process.ExitCode == 0)
				{
					ConsoleWriter.Success("URL reservation update successful.");
				}
				else
				{
					ConsoleWriter.Error("URL reservation update failed. Exit code: " + process.ExitCode);
				}

				return process.ExitCode == 0;
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);

				if (e is not Win32Exception { NativeErrorCode: Win32ErrorCanceledByUser })
				{
					Console.WriteLine(e);
				}

				ConsoleWriter.Error("URL reservation update failed.");

				return false;
			}
		}
		finally
		{
			File.Delete(tempFile);
		}
	}

	/// <summary>
	/// Requires Initialize to have been called. Returns false without starting when the URL
	/// reservation could not be ensured.
	/// </summary>
	public Boolean Start()
	{
		if (!Configure())
		{
			return false;
		}

		_webHost.Start();

		var env = _webHost.Services.GetService<IWebHostEnvironment>();

		ConsoleWriter.Info("Hosting environment: " + env.EnvironmentName);
		ConsoleWriter.Info($"Content root path: {env.ContentRootPath}");
		ConsoleWriter.Info($"Web root path: {env.WebRootPath}");

		if (HostEnvironment.Type != HostEnvironmentType.USP)
		{
			Url = _configuration.Url;

			ConsoleWriter.Info("Listening on: " + Url);
		}
		else
		{
			// Under USP no URLs were set, so the addresses the server actually bound are read
			// back, and the first one becomes Url.
			var serverAddressesFeature = _webHost.ServerFeatures.Get<IServerAddressesFeature>();

			Url = serverAddressesFeature.Addresses.First();

			foreach (var address in serverAddressesFeature.Addresses)
			{
				ConsoleWriter.Info("Listening on: " + address);
			}
		}

		SetListeningUrl(Url);

		return true;
	}

	/// <summary>
	/// Adds the URL as an extra read-only source of the global settings under "web.listeningUrl".
	/// </summary>
	private void SetListeningUrl(String url)
	{
		var source = new DynamicSettings().UpdateOrNull("web.listeningUrl", url, _globalAppSettings.Defaults);

		_globalAppSettings.AddReadOnlySource(new MemorySettingsSource(source));
	}

	private HttpListener CreateListener()
	{
		var listener = new HttpListener();
		var prefixes = listener.Prefixes;

		prefixes.Add(
			$"{_configuration.Protocol}://{_configuration.HostName}:{_configuration.PortNumber}/{(_configuration.VirtualDir == string.Empty ? string.Empty : _configuration.VirtualDir + "/")}");

		return listener;
	}

	public void Stop()
	{
		if (_webHost == null)
		{
			return;
		}

		// Requests shutdown and blocks until the stopping event is signalled.
		var hostApplicationLifetime = _webHost.Services.GetService<IHostApplicationLifetime>();
		hostApplicationLifetime.StopApplication();
		hostApplicationLifetime.ApplicationStopping.WaitHandle.WaitOne();

		var webHost = _webHost;
		// The field is cleared before disposing, so a repeated Stop or Dispose returns early.
		_webHost = null;
		webHost?.Dispose();

		// This is the container handed to Startup in Initialize.
		Startup.Container.Dispose();

		ConsoleWriter.Info("Stopped listening: " + Url);
	}

	public void Dispose()
	{
		Stop();
	}

	/// <summary>
	/// Probes the reservation by briefly starting an HttpListener on the same prefix the host will
	/// use. Error codes other than the two handled ones are rethrown.
	/// </summary>
	private HttpConfigurationState GetHttpConfigurationState()
	{
		using var listener = CreateListener();
		try
		{
			listener.Start();

			// while we are at it, stop the server so that we dont waste resources unless invoked by the user
			listener.Stop();

			return HttpConfigurationState.Registered;
		}
		catch (HttpListenerException e)
		{
			// something wrong with user privileges
			if (e.ErrorCode == 5) // access denied
			{
				return HttpConfigurationState.NotRegistered;
			}

			// something wrong with http.sys. 
			if (e.ErrorCode == 183) // Cannot create a file when that file already exists
			{
				return HttpConfigurationState.Conflict;
			}

			throw;
		}
	}
}
