/*
 * Reads a JSON object into nested dictionaries, lists and plain scalar values, and writes that
 * same shape back, for Dictionary<string, object> properties. Reading and writing each recurse
 * through one helper that picks its branch from the token kind or the value kind.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Databases.Timelines;

// A date stays the string that was written when the reader does not parse dates.
public class EntityValuesConverter : JsonConverter
{
	public override bool CanConvert(Type objectType) => objectType == typeof(Dictionary<string, object>);

	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
		reader.TokenType == JsonToken.Null ? null : ReadValue(reader);

	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => WriteValue(writer, value);

	private static object ReadValue(JsonReader reader)
	{
		switch (reader.TokenType)
		{
			case JsonToken.StartObject:
				var values = new Dictionary<string, object>();
				// Each pass reads a property name, steps onto its value and recurses. The loop
				// ends on EndObject, so an empty object gives an empty dictionary.
				while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
				{
					var name = (string)reader.Value;
					reader.Read();
					values[name] = ReadValue(reader);
				}
				return values;
			case JsonToken.StartArray:
				var items = new List<object>();
				// The recursion for a nested container leaves the reader on that container's end
				// token, so this Read moves past it.
				while (reader.Read() && reader.TokenType != JsonToken.EndArray)
				{
					items.Add(ReadValue(reader));
				}
				return items;
			default:
				return reader.Value;
		}
	}

	private static void WriteValue(JsonWriter writer, object value)
	{
		switch (value)
		{
			case IDictionary<string, object> values:
				writer.WriteStartObject();
				foreach (var pair in values)
				{
					writer.WritePropertyName(pair.Key);
					WriteValue(writer, pair.Value);
				}
				writer.WriteEndObject();
				break;
			// Only lists typed as IList<object> are written as arrays; any other value goes to the
			// writer as a single value.
			case IList<object> items:
				writer.WriteStartArray();
				foreach (var item in items)
				{
					WriteValue(writer, item);
				}
				writer.WriteEndArray();
				break;
			default:
				writer.WriteValue(value);
				break;
		}
	}
}
