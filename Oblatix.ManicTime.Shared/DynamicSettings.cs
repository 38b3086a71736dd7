using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Immutable JSON tree: Update, Delete and Merge work on a deep clone and return a new instance, so
/// an existing instance never changes.
/// </summary>
public class DynamicSettings
{
	private readonly JObject _root;

	public DynamicSettings()
		: this(new JObject())
	{
	}

	public DynamicSettings(string json)
		: this(string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json))
	{
	}

	private DynamicSettings(JObject root)
	{
		_root = root;
	}

	public JToken GetToken(string key)
	{
		JToken token = _root;
		// An empty key yields the root. A missing step, a non-object step or an explicit JSON null
		// yields null.
		foreach (var part in key.Length == 0 ? Array.Empty<string>() : key.Split('.'))
		{
			token = (token as JObject)?[part];
			if (token == null)
			{
				return null;
			}
		}
		return token.Type == JTokenType.Null ? null : token;
	}

	public DynamicSettings Update(string key, object value)
	{
		var root = (JObject)_root.DeepClone();
		var parts = key.Split('.');
		var parent = root;
		foreach (var part in parts.Take(parts.Length - 1))
		{
			// A missing or non-object step is overwritten with an empty object, dropping whatever
			// was stored there.
			if (parent[part] is not JObject child)
			{
				parent[part] = child = new JObject();
			}
			parent = child;
		}
		if (value == null)
		{
			parent.Remove(parts[^1]);
		}
		else
		{
			parent[parts[^1]] = ToToken(value);
		}
		return new DynamicSettings(root);
	}

	public DynamicSettings UpdateOrNull(string key, object value, DynamicSettings defaults)
	{
		// A value equal to the default is removed rather than stored. The same instance comes back
		// when nothing is stored for the key.
		if (value == null || JToken.DeepEquals(ToToken(value), defaults?.GetToken(key)))
		{
			return GetToken(key) == null ? this : Delete(key);
		}
		return Update(key, value);
	}

	public DynamicSettings Delete(string key) => Update(key, null);

	public DynamicSettings Merge(DynamicSettings other)
	{
		var root = (JObject)_root.DeepClone();
		// Arrays from other replace whole arrays, and nulls in other overwrite values here.
		root.Merge(other._root, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
		return new DynamicSettings(root);
	}

	public string Serialize() => _root.ToString(Formatting.None);

	internal static JToken ToToken(object value) => value as JToken ?? JToken.FromObject(value, JsonSettings.DefaultSerializer);
}
