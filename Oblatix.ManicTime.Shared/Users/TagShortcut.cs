/*
 * Converts tag shortcuts between the immutable record and the mutable settings class, and reads
 * and writes the shortcut array under "tagging.keyShortcuts" in the global app settings.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

public record TagShortcut(char Key, string Tags)
{
	public static TagKeyShortcut ToTagKeyShortcut(TagShortcut shortcut) => new() { Key = shortcut.Key, Tags = shortcut.Tags };

	public static TagShortcut FromTagKeyShortcut(TagKeyShortcut shortcut) => new(shortcut.Key, shortcut.Tags);
}

public class TagKeyShortcut
{
	public char Key { get; set; }

	public string Tags { get; set; }

	/// <summary>
	/// Key '1' with tags "meeting" is valid; key '#' or tags of only spaces are not.
	/// </summary>
	public bool IsValid() => char.IsLetterOrDigit(Key) && !string.IsNullOrWhiteSpace(Tags);
}

public static class TagShortcutSettingsExtensions
{
	/// <summary>
	/// A missing setting gives an empty array rather than null.
	/// </summary>
	public static TagShortcut[] GetTaggingKeyShortcuts(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TagShortcut[]>("tagging.keyShortcuts") ?? Array.Empty<TagShortcut>();

	public static void SetTaggingKeyShortcuts(this IGlobalAppSettingsUpdater updater, TagShortcut[] value) => updater.Update("tagging.keyShortcuts", value);
}
