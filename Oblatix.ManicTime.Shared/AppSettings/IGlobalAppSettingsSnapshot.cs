namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
	/// <summary>The value under the key as a JSON token, or null.</summary>
	object Get(string key);

	T Get<T>(string key);

	/// <summary>False when a read-only source (settings file, environment) sets the key.</summary>
	bool CanUpdate(string key);

	/// <summary>The scopes that the snapshot reads, most general first (none: the global scope only).</summary>
	IReadOnlyList<SettingsScope> Scopes { get; }
}

/// <summary>Whom a changed value concerns; the updater stores it alike.</summary>
public enum UpdateOptions
{
	None,
	SingleSignedInUser,
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
	void Update(string key, object value);

	void Update(string key, object value, UpdateOptions options);

	void Delete(string key);

	/// <summary>The top-level keys of the values stored in the updated scope.</summary>
	string[] GetAllRootKeys();

	/// <summary>Sets every value of the JSON object.</summary>
	void Merge(string json);

	Task CommitAsync(CancellationToken cancellationToken = default);
}
