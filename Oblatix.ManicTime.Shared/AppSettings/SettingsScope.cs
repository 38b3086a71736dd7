namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A level of stored settings: the global one, or one of a kind and id such as ("User", "12").</summary>
public sealed record SettingsScope(string Type, string Id)
{
	public static readonly SettingsScope Global = new("Global", null);

	public override string ToString() => Id == null ? Type : Type + "/" + Id;
}

public interface ISettingsScopesAccessor
{
	/// <summary>The scopes of the current request or task, most general first; null is the global scope.</summary>
	SettingsScope[] Scopes { get; set; }
}
