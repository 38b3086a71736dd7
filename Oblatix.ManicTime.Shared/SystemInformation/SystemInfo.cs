/*
 * Captures a snapshot of the running environment and application: start time, arguments, OS,
 * platform, runtime, machine, user, installed .NET runtime versions and the main assembly's name
 * and version. The first constructor gathers these values and hands them to the second. Current
 * holds an instance built from the entry assembly and can be replaced.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
	/// <summary>
	/// The first command-line element is the executable path and is skipped; configuration
	/// arguments start empty, and an assembly without a version reports 0.0.0.0.
	/// </summary>
	public SystemInfo(Assembly mainAssembly)
		: this(DateTimeOffset.Now, Environment.GetCommandLineArgs().Skip(1).ToArray(), Array.Empty<string>(), RuntimeInformation.OSDescription,
			GetPlatform(), RuntimeInformation.RuntimeIdentifier, Environment.MachineName, Environment.UserName, GetInstalledDotNetVersions(),
			mainAssembly.GetName().Name, mainAssembly.GetName().Version ?? new Version(0, 0, 0, 0))
	{
	}

	public SystemInfo(DateTimeOffset applicationStartTime, string[] commandLineArguments, string[] configurationArguments, string operatingSystem,
		string platform, string runtimeIdentifier, string deviceSystemName, string currentUser, Version[] installedDotNetVersions,
		string applicationName, Version applicationVersion)
	{
		ApplicationStartTime = applicationStartTime;
		CommandLineArguments = commandLineArguments;
		ConfigurationArguments = configurationArguments;
		OperatingSystem = operatingSystem;
		Platform = platform;
		RuntimeIdentifier = runtimeIdentifier;
		DeviceSystemName = deviceSystemName;
		CurrentUser = currentUser;
		InstalledDotNetVersions = installedDotNetVersions;
		ApplicationName = applicationName;
		ApplicationVersion = applicationVersion;
	}

	/// <summary>
	/// Built when SystemInfo's static state is first used; falls back to this library's assembly
	/// when there is no entry assembly.
	/// </summary>
	public static SystemInfo Current { get; set; } = new(Assembly.GetEntryAssembly() ?? typeof(SystemInfo).Assembly);

	public DateTimeOffset ApplicationStartTime { get; }

	public string[] CommandLineArguments { get; }

	public string[] ConfigurationArguments { get; }

	public string OperatingSystem { get; }

	public string Platform { get; }

	public string RuntimeIdentifier { get; }

	public string DeviceSystemName { get; }

	public string CurrentUser { get; }

	public Version[] InstalledDotNetVersions { get; }

	public string ApplicationName { get; }

	public Version ApplicationVersion { get; }

	public string ApplicationVersionString => ApplicationVersion.ToString();

	/// <summary>
	/// Gives the first matching platform name in the listed order, or Unknown.
	/// </summary>
	private static string GetPlatform() =>
		new[] { OSPlatform.Windows, OSPlatform.Linux, OSPlatform.OSX, OSPlatform.FreeBSD }.Where(RuntimeInformation.IsOSPlatform).Select(a => a.ToString()).FirstOrDefault()
		?? "Unknown";

	private static Version[] GetInstalledDotNetVersions()
	{
		// The running runtime's folder is shared/Microsoft.NETCore.App/VERSION; its siblings are the other installed versions.
		var runtimesDir = Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location) ?? string.Empty);
		// When the core library has no file location, as in a single-file app, only the running
		// version is reported.
		if (string.IsNullOrEmpty(runtimesDir) || !Directory.Exists(runtimesDir))
		{
			return new[] { Environment.Version };
		}

		// Folder names are cut at the first '-', so 1.2.3-rc.1 reads as 1.2.3; names that are not
		// versions are skipped and the rest sorted ascending.
		return Directory.GetDirectories(runtimesDir)
			.Select(a => Version.TryParse(Path.GetFileName(a).Split('-')[0], out var version) ? version : null)
			.Where(a => a != null)
			.OrderBy(a => a)
			.ToArray();
	}
}
