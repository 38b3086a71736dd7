using Oblatix.ManicTime.Shared.Json;
using Newtonsoft.Json;
using System;

namespace Oblatix.ManicTime.Server.Serialization.Json
{
	/// <summary>
	/// A shared json serializer. We're using a single instance to save some memory,
	/// because serializers with their own caches can become quite big.
	/// </summary>
    public static class JsonSerializer
    {
		/// <summary>
		/// Every method uses JsonSettings.Default, so changing those settings changes how all
		/// callers serialize and parse.
		/// </summary>
		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value, JsonSettings.Default);
		}

		public static object Deserialize(string value, Type type)
		{
			return JsonConvert.DeserializeObject(value, type, JsonSettings.Default);
		}

		public static T Deserialize<T>(string value)
		{
			return JsonConvert.DeserializeObject<T>(value, JsonSettings.Default);
		}
	}
}
