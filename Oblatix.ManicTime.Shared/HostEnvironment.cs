/*
 * Reads the host kind once from MANICTIME_HOST_ENVIRONMENT, ignoring case. If that fails, it falls
 * back to Windows or Linux by the running OS.
 */
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared;

public enum HostEnvironmentType
{
	Windows,
	Linux,
	USP,
}

public static class HostEnvironment
{
	public static HostEnvironmentType Type { get; } =
		Enum.TryParse(Environment.GetEnvironmentVariable("MANICTIME_HOST_ENVIRONMENT"), true, out HostEnvironmentType type) ? type
		: RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? HostEnvironmentType.Windows : HostEnvironmentType.Linux;
}
