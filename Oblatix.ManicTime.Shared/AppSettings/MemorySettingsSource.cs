/*
 * Builds fixed settings layers from a JSON file or from environment variables. GlobalAppSettings
 * merges these layers last and reports their keys as not updatable.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class MemorySettingsSource
{
	public MemorySettingsSource(DynamicSettings settings)
	{
		Settings = settings;
	}

	public DynamicSettings Settings { get; }

	public static MemorySettingsSource FromFile(string path)
	{
		var settings = new DynamicSettings();
		// A missing file yields empty settings rather than an error.
		if (File.Exists(path))
		{
			foreach (var property in JObject.Parse(File.ReadAllText(path)).Properties())
			{
				settings = settings.Update(property.Name, property.Value);
			}
		}
		return new MemorySettingsSource(settings);
	}

	public static MemorySettingsSource FromEnvironment(string prefix)
	{
		var settings = new DynamicSettings();
		foreach (var entry in Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
			         .Where(a => ((string)a.Key).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			         .OrderBy(a => (string)a.Key, StringComparer.Ordinal))
		{
			// The prefix is removed and double underscores become dots: with prefix "MT_", the
			// variable MT_web__port=8080 becomes the key "web.port" with the integer 8080.
			var key = ((string)entry.Key).Substring(prefix.Length).Replace("__", ".");
			settings = settings.Update(key, ParseValue((string)entry.Value));
		}
		return new MemorySettingsSource(settings);
	}

	private static JToken ParseValue(string value)
	{
		try
		{
			var token = JToken.Parse(value);
			// Objects, arrays, booleans and numbers keep their JSON type. JSON strings and null
			// are stored as the raw text, so "null" stays the string "null". Text that is not JSON
			// also stays a string.
			return token.Type is JTokenType.Object or JTokenType.Array or JTokenType.Boolean or JTokenType.Integer or JTokenType.Float ? token : new JValue(value);
		}
		catch (Newtonsoft.Json.JsonReaderException)
		{
			return new JValue(value);
		}
	}
}
