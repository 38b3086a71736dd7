/*
 * Loads and saves the settings of one scope as a JSON string.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsStorage
{
	Task<string> LoadAsync(SettingsScope scope, CancellationToken cancellationToken);

	Task SaveAsync(SettingsScope scope, string settingsJson, CancellationToken cancellationToken);
}
