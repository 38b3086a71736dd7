/*
 * Names a settings layer by its type and an optional id. The text form "Type/Id", or "Type" alone,
 * serves as the storage id, and record equality lets scopes act as dictionary keys.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public sealed record SettingsScope(string Type, string Id)
{
	public static readonly SettingsScope Global = new("Global", null);

	public override string ToString() => Id == null ? Type : Type + "/" + Id;
}

public interface ISettingsScopesAccessor
{
	SettingsScope[] Scopes { get; set; }
}
