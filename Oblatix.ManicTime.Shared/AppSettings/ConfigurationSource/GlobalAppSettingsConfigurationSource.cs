/*
 * Exposes the global-scope application settings to Microsoft configuration as flat keys separated
 * by colons. On Load, the provider copies the whole global snapshot into its Data dictionary. It
 * also subscribes to the settings, so that every published change reloads that data and signals
 * the configuration reload token.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.AppSettings.ConfigurationSource;

public class GlobalAppSettingsConfigurationSource : IConfigurationSource
{
	private readonly GlobalAppSettings _appSettings;

	public GlobalAppSettingsConfigurationSource(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(_appSettings);

	private class Provider : ConfigurationProvider
	{
		private readonly GlobalAppSettings _appSettings;

		public Provider(GlobalAppSettings appSettings)
		{
			_appSettings = appSettings;
			// GlobalAppSettings publishes on each updater commit, so consumers bound to reload
			// tokens see committed values without a restart.
			appSettings.Subscribe(_ =>
			{
				Load();
				OnReload();
			});
		}

		public override void Load()
		{
			var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Get("") returns the root token of the composed settings, which is then walked
			// recursively.
			Flatten((JToken)_appSettings.GetSnapshotForGlobalScope().Get(""), null, data);
			Data = data;
		}

		private static void Flatten(JToken token, string prefix, IDictionary<string, string> data)
		{
			switch (token)
			{
				case JObject o:
					// Nested names are joined with colons, so {"web":{"port":5}} becomes the key
					// "web:port" with the value "5".
					o.Properties().Each(p => Flatten(p.Value, prefix == null ? p.Name : prefix + ":" + p.Name, data));
					break;
				case JArray a:
					for (var i = 0; i < a.Count; i++)
					{
						// Array items use their index as a key segment, so "a":[x,y] gives "a:0"
						// and "a:1".
						Flatten(a[i], prefix + ":" + i, data);
					}
					break;
				// A bare value with no prefix has no key to store under and is skipped.
				case JValue v when prefix != null:
					data[prefix] = v.Type == JTokenType.Null ? null : Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture);
					break;
			}
		}
	}
}
