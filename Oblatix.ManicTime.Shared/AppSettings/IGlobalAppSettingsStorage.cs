namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>Where the stored values of each settings scope are kept, as JSON.</summary>
public interface IGlobalAppSettingsStorage
{
	/// <summary>The scope's values, or null when none are stored.</summary>
	Task<string> LoadAsync(SettingsScope scope, CancellationToken cancellationToken);

	Task SaveAsync(SettingsScope scope, string settingsJson, CancellationToken cancellationToken);
}
