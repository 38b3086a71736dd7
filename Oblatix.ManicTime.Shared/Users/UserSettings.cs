namespace Oblatix.ManicTime.Shared.Users;

/// <summary>A user's settings document of the older servers; its values move to the user's settings scope once.</summary>
public class UserSettings
{
	public int OwnerId { get; set; }

	public RandomSequence Timestamp { get; set; }

	public DateTime? MigratedUtc { get; set; }

	public TagKeyShortcut[] TagKeyShortcuts { get; set; } = Array.Empty<TagKeyShortcut>();
}
