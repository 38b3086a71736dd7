using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared;

public enum HostEnvironmentType
{
	Windows,
	Linux,
	/// <summary>Hosted by a platform that chooses the listening addresses itself.</summary>
	USP,
}

public static class HostEnvironment
{
	/// <summary>The operating system's type, unless the environment variable MANICTIME_HOST_ENVIRONMENT names another.</summary>
	public static HostEnvironmentType Type { get; } =
		Enum.TryParse(Environment.GetEnvironmentVariable("MANICTIME_HOST_ENVIRONMENT"), true, out HostEnvironmentType type) ? type
		: RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? HostEnvironmentType.Windows : HostEnvironmentType.Linux;
}
