using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>What this program is: its name and version.</summary>
public class SystemInfo
{
	public SystemInfo(Assembly mainAssembly)
	{
		ApplicationName = mainAssembly.GetName().Name;
		ApplicationVersion = mainAssembly.GetName().Version ?? new Version(0, 0, 0, 0);
	}

	/// <summary>The running program; the start sets it to the server's main assembly.</summary>
	public static SystemInfo Current { get; set; } = new(Assembly.GetEntryAssembly() ?? typeof(SystemInfo).Assembly);

	public string ApplicationName { get; }

	public Version ApplicationVersion { get; }

	public string ApplicationVersionString => ApplicationVersion.ToString();
}
