/*
 * Shared Json.NET settings: camelCase property names, enums written as strings, and null
 * properties left out. DefaultSerializer is built from the same settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Json;

public static class JsonSettings
{
	public static readonly JsonSerializerSettings Default = new()
	{
		ContractResolver = new CamelCasePropertyNamesContractResolver(),
		Converters = { new StringEnumConverter() },
		NullValueHandling = NullValueHandling.Ignore,
	};

	public static readonly JsonSerializer DefaultSerializer = JsonSerializer.Create(Default);
}
