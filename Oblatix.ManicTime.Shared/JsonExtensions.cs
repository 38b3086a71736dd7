/*
 * Serializes any object to JSON text with the shared default settings.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared;

public static class JsonExtensions
{
	public static string ToJson(this object value) => JsonConvert.SerializeObject(value, JsonSettings.Default);
}
