/*
 * Stores each settings scope's JSON as one document of type "GlobalAppSettings", whose id is the
 * scope's text form, for example "Global" or "Type/Id". LoadAsync returns the stored JSON, or null
 * when no document exists for the scope. SaveAsync looks the document up first and then either
 * updates it or creates it.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class GlobalAppSettingsDatabase : IGlobalAppSettingsStorage, IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public GlobalAppSettingsDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public void Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<StoredSettings>()
			.SetDocumentType("GlobalAppSettings")
			.SetComputedId(a => a.Scope));
	}

	public async Task<string> LoadAsync(SettingsScope scope, CancellationToken cancellationToken)
	{
		var stored = await _documentDatabase.GetAsync<StoredSettings>(DocumentQuery.All.WithIds(new[] { scope.ToString() }), cancellationToken).ConfigureAwait(false);
		return stored.SingleOrDefault()?.Settings;
	}

	public async Task SaveAsync(SettingsScope scope, string settingsJson, CancellationToken cancellationToken)
	{
		var document = new StoredSettings { Scope = scope.ToString(), Settings = settingsJson };
		// Whether a document already exists decides between updating and creating.
		var exists = (await _documentDatabase.GetAsync<StoredSettings>(DocumentQuery.All.WithIds(new[] { document.Scope }), cancellationToken).ConfigureAwait(false)).Any();
		if (exists)
		{
			await _documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			await _documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false);
		}
	}

	public class StoredSettings
	{
		public string Scope { get; set; }

		public string Settings { get; set; }
	}
}
