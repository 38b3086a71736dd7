using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>
/// Keys are case-insensitive, so "EnvironmentId" and "environmentId" are one entry.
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

	public static SystemEnvironment CreateFromLegacy(object legacyEnvironment)
	{
		// Object and array values in a JObject become null and are dropped. Any type not handled
		// here throws ArgumentException.
		var values = legacyEnvironment switch
		{
			null => Enumerable.Empty<KeyValuePair<string, object>>(),
			JObject json => json.Properties().Select(a => KeyValuePair.Create(a.Name, (a.Value as JValue)?.Value)),
			IDictionary<string, object> dictionary => dictionary,
			_ => throw new ArgumentException("Unknown client environment: " + legacyEnvironment.GetType().Name),
		};

		var environment = new SystemEnvironment();
		foreach (var (name, value) in values.Where(a => a.Value != null))
		{
			// Invariant culture, so 1.5 gives "1.5" on every machine and true gives "True".
			environment[name] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		// databaseId is used only when environmentId is absent.
		if (environment.EnvironmentId == null && environment.TryGetValue("databaseId", out var databaseId))
		{
			environment.EnvironmentId = databaseId;
		}

		return environment;
	}

	public string ToJson() => JsonConvert.SerializeObject(this);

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
