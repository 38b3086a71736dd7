/*
 * Per-owner user settings; TagKeyShortcuts defaults to an empty array, not null.
 */
namespace Oblatix.ManicTime.Shared.Users;

public class UserSettings
{
	public int OwnerId { get; set; }

	public RandomSequence Timestamp { get; set; }

	public DateTime? MigratedUtc { get; set; }

	public TagKeyShortcut[] TagKeyShortcuts { get; set; } = Array.Empty<TagKeyShortcut>();
}
