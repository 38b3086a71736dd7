/*
 * Adds shared default values for every start, and typed reads of the environment settings.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.AppSettings;

public record EnvironmentSettings(string EnvironmentId, string DeviceName);

public static class SharedAppSettingsDefaults
{
	public static void SetSharedDefaults(this GlobalAppSettings appSettings)
	{
		// The same id on every start on this machine; a stored or configured one takes over.
		var machineName = Environment.MachineName.ToLowerInvariant();
		// The environment id is a GUID built from the 16-byte MD5 hash of a fixed prefix and the
		// lower-cased machine name. Defaults lie beneath every stored and read-only layer.
		appSettings.Defaults = appSettings.Defaults
			.Update("environment.environmentId", new Guid(MD5.HashData(Encoding.UTF8.GetBytes("ManicTimeServer/" + machineName))).ToString())
			.Update("environment.deviceName", machineName)
			.Update("web.pathBaseSegmentCount", 0);
	}

	public static EnvironmentSettings GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) =>
		new(snapshot.GetEnvironmentEnvironmentId(), snapshot.Get<string>("environment.deviceName"));

	public static string GetEnvironmentEnvironmentId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("environment.environmentId");
}
