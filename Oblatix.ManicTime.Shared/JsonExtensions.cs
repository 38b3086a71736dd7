using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared;

public static class JsonExtensions
{
	/// <summary>The value as JSON, written as <see cref="JsonSettings.Default"/> says.</summary>
	public static string ToJson(this object value) => JsonConvert.SerializeObject(value, JsonSettings.Default);
}
