/*
 * Builds a new SystemInfo from every value of an existing one except the application version,
 * which is replaced; the source object itself is left unchanged.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.SystemInformation;

public static class SystemInfoExtensions
{
    /// <summary>
    /// Returns the system info with the given application version.
    /// </summary>
    public static SystemInfo WithVersion(this SystemInfo systemInfo, Version version)
    {
        // Arguments must follow the constructor's order, and any value added to SystemInfo must
        // also be passed here or the copy will lose it.
        return new SystemInfo(systemInfo.ApplicationStartTime,
                              systemInfo.CommandLineArguments,
                              systemInfo.ConfigurationArguments,
                              systemInfo.OperatingSystem,
                              systemInfo.Platform,
                              systemInfo.RuntimeIdentifier,
                              systemInfo.DeviceSystemName,
                              systemInfo.CurrentUser,
                              systemInfo.InstalledDotNetVersions,
                              systemInfo.ApplicationName,
                              version);
    }
}
