using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>A key that tags the selected activities with the tags of the shortcut, as the user's settings keep it.</summary>
public record TagShortcut(char Key, string Tags)
{
	public static TagKeyShortcut ToTagKeyShortcut(TagShortcut shortcut) => new() { Key = shortcut.Key, Tags = shortcut.Tags };

	public static TagShortcut FromTagKeyShortcut(TagKeyShortcut shortcut) => new(shortcut.Key, shortcut.Tags);
}

/// <summary>A tag key shortcut as the web UI and the legacy user settings have it.</summary>
public class TagKeyShortcut
{
	public char Key { get; set; }

	/// <summary>The tags, comma separated.</summary>
	public string Tags { get; set; }

	public bool IsValid() => char.IsLetterOrDigit(Key) && !string.IsNullOrWhiteSpace(Tags);
}

public static class TagShortcutSettingsExtensions
{
	public static TagShortcut[] GetTaggingKeyShortcuts(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TagShortcut[]>("tagging.keyShortcuts") ?? Array.Empty<TagShortcut>();

	public static void SetTaggingKeyShortcuts(this IGlobalAppSettingsUpdater updater, TagShortcut[] value) => updater.Update("tagging.keyShortcuts", value);
}
