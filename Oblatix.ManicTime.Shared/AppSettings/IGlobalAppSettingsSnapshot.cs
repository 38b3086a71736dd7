/*
 * A read view of composed settings offers typed access and a check for keys fixed by read-only
 * sources. The updater view adds edits that are held until CommitAsync, and it is disposable.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
	object Get(string key);

	T Get<T>(string key);

	bool CanUpdate(string key);

	IReadOnlyList<SettingsScope> Scopes { get; }
}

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

	string[] GetAllRootKeys();

	void Merge(string json);

	Task CommitAsync(CancellationToken cancellationToken = default);
}
