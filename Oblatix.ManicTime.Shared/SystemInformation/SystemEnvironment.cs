using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>
/// The facts of a device that a client or this server runs on, by camelCase name ("environmentId", "application", ...).
/// Clients send them as ManicTime-Env-* headers.
/// </summary>
public class SystemEnvironment : Dictionary<string, string>
{
	public SystemEnvironment()
		: base(StringComparer.OrdinalIgnoreCase)
	{
	}

	public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, EnvironmentSettings environment) => new()
	{
		EnvironmentId = environment.EnvironmentId,
		Application = systemInfo.ApplicationName,
		ApplicationVersion = systemInfo.ApplicationVersionString,
		DeviceDisplayName = environment.DeviceName,
		DeviceSystemName = Environment.MachineName,
	};

	public string EnvironmentId
	{
		get => this.GetValueOrDefault("environmentId");
		set => this["environmentId"] = value;
	}

	public string Application
	{
		get => this.GetValueOrDefault("application");
		set => this["application"] = value;
	}

	public string ApplicationVersion
	{
		get => this.GetValueOrDefault("applicationVersion");
		set => this["applicationVersion"] = value;
	}

	public string DeviceDisplayName
	{
		get => this.GetValueOrDefault("deviceDisplayName");
		set => this["deviceDisplayName"] = value;
	}

	public string DeviceSystemName
	{
		get => this.GetValueOrDefault("deviceSystemName");
		set => this["deviceSystemName"] = value;
	}

	public string DeviceAddress
	{
		get => this.GetValueOrDefault("deviceAddress");
		set => this["deviceAddress"] = value;
	}
}
