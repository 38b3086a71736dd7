/*
 * Holds application settings as layers. The defaults come first, then stored values for the global
 * scope and for each requested scope in order, and the read-only sources are merged last. Stored
 * values are cached per scope in _stored; they are loaded from Storage on first use, and without
 * storage they live only in memory. A snapshot composes the layers once, when it is created. An
 * updater holds _updateLock until it is disposed, reloads its target scope and edits a private
 * copy; on commit it saves that copy, replaces the cached entry and publishes a global snapshot to
 * subscribers.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
{
	private readonly ConcurrentDictionary<SettingsScope, DynamicSettings> _stored = new();
	private readonly List<MemorySettingsSource> _readOnlySources = new();
	private readonly SemaphoreSlim _updateLock = new(1, 1);
	private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();
	/// <summary>
	/// Replacing the storage clears the cache, so every scope is reloaded from the new storage on
	/// next use.
	/// </summary>
	private IGlobalAppSettingsStorage _storage;

	public DynamicSettings Defaults { get; set; } = new();

	public ISettingsScopesAccessor ScopesAccessor { get; set; }

	public IGlobalAppSettingsStorage Storage
	{
		get => _storage;
		set
		{
			_storage = value;
			_stored.Clear();
		}
	}

	public void AddReadOnlySource(MemorySettingsSource source)
	{
		lock (_readOnlySources)
		{
			_readOnlySources.Add(source);
		}
	}

	public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[] scopes = null, bool ignoreCache = false)
	{
		// When no scopes are passed, the accessor's current scopes are used; if there is no
		// accessor either, only the global layer is composed.
		scopes ??= ScopesAccessor?.Scopes;
		if (ignoreCache)
		{
			// ignoreCache drops the cached entries for the global scope and for every requested
			// scope, so Compose loads them again.
			new[] { SettingsScope.Global }.Concat(scopes ?? Array.Empty<SettingsScope>()).Each(a => _stored.TryRemove(a, out _));
		}
		return new Snapshot(this, Compose(scopes, null, null), scopes);
	}

	public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope scope) => GetSnapshot(new[] { scope });

	public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(new[] { SettingsScope.Global });

	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
		GetUpdaterAsync(ScopesAccessor?.Scopes, null, cancellationToken);

	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope scope) => GetUpdaterAsync(new[] { scope });

	public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
		GetUpdaterAsync(new[] { SettingsScope.Global }, null, cancellationToken);

	public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, SettingsScope updateScope = null, CancellationToken cancellationToken = default)
	{
		// A null or empty scope list falls back to the global scope alone, and the update scope
		// defaults to the last scope: for [Global, X], X is written.
		scopes = scopes is { Length: > 0 } ? scopes : new[] { SettingsScope.Global };
		updateScope ??= scopes[^1];
		// The lock is held from here until the returned updater is disposed; it is released here
		// only when loading fails.
		await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// The updater changes the values as they are stored now.
			_stored[updateScope] = await LoadAsync(updateScope, cancellationToken).ConfigureAwait(false);
			return new Updater(this, scopes, updateScope);
		}
		catch
		{
			_updateLock.Release();
			throw;
		}
	}

	public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

	/// <summary>
	/// Loads a scope on first use, blocking on the storage call; later calls get the cached value
	/// until a commit or a cache reset replaces it.
	/// </summary>
	private DynamicSettings GetStored(SettingsScope scope) => _stored.GetOrAdd(scope, a => LoadAsync(a, CancellationToken.None).GetAwaiter().GetResult());

	private async Task<DynamicSettings> LoadAsync(SettingsScope scope, CancellationToken cancellationToken) =>
		_storage == null ? _stored.GetValueOrDefault(scope) ?? new DynamicSettings() : new DynamicSettings(await _storage.LoadAsync(scope, cancellationToken).ConfigureAwait(false));

	private DynamicSettings Compose(SettingsScope[] scopes, SettingsScope changedScope, DynamicSettings changed)
	{
		var result = Defaults;
		// The global scope always comes first and duplicates are removed, so passing Global again
		// changes nothing. The scope being edited uses the updater's uncommitted values instead of
		// the cache.
		foreach (var scope in new[] { SettingsScope.Global }.Concat(scopes ?? Array.Empty<SettingsScope>()).Distinct())
		{
			result = result.Merge(scope == changedScope ? changed : GetStored(scope));
		}
		return result.Merge(ReadOnlySettings());
	}

	private DynamicSettings ReadOnlySettings()
	{
		lock (_readOnlySources)
		{
			// Read-only sources are combined in the order they were added.
			return _readOnlySources.Aggregate(new DynamicSettings(), (a, source) => a.Merge(source.Settings));
		}
	}

	private class Snapshot : IGlobalAppSettingsSnapshot
	{
		protected readonly GlobalAppSettings Owner;

		public Snapshot(GlobalAppSettings owner, DynamicSettings settings, SettingsScope[] scopes)
		{
			Owner = owner;
			Settings = settings;
			Scopes = scopes ?? Array.Empty<SettingsScope>();
		}

		public IReadOnlyList<SettingsScope> Scopes { get; }

		protected virtual DynamicSettings Settings { get; }

		public object Get(string key) => Settings.GetToken(key);

		public T Get<T>(string key)
		{
			var token = Settings.GetToken(key);
			return token == null ? default : token.ToObject<T>(JsonSettings.DefaultSerializer);
		}

		/// <summary>
		/// A key that any read-only source sets is reported as not updatable.
		/// </summary>
		public bool CanUpdate(string key) => Owner.ReadOnlySettings().GetToken(key) == null;
	}

	private class Updater : Snapshot, IGlobalAppSettingsUpdater
	{
		private readonly SettingsScope[] _scopes;
		private readonly SettingsScope _updateScope;
		private DynamicSettings _values;
		private bool _disposed;

		public Updater(GlobalAppSettings owner, SettingsScope[] scopes, SettingsScope updateScope)
			: base(owner, null, scopes)
		{
			_scopes = scopes;
			_updateScope = updateScope;
			_values = owner.GetStored(updateScope);
		}

		/// <summary>
		/// Recomposed on every read, so Get on an updater reflects its own edits. The update scope
		/// is appended in case it is missing from the list; for [Global, X] with X, the list
		/// [Global, X, X] becomes [Global, X] after Distinct.
		/// </summary>
		protected override DynamicSettings Settings => Owner.Compose(_scopes.Append(_updateScope).ToArray(), _updateScope, _values);

		/// <summary>
		/// Changes only the private copy; nothing reaches the cache, the storage or subscribers
		/// before CommitAsync.
		/// </summary>
		public void Update(string key, object value) => _values = _values.Update(key, value);

		/// <summary>
		/// The options are not used here; this behaves like the plain Update.
		/// </summary>
		public void Update(string key, object value, UpdateOptions options) => Update(key, value);

		public void Delete(string key) => _values = _values.Delete(key);

		/// <summary>
		/// Lists only the top-level keys of the update scope's own values, not those of the
		/// defaults or of other layers.
		/// </summary>
		public string[] GetAllRootKeys() => ((JObject)_values.GetToken("")).Properties().Select(a => a.Name).ToArray();

		public void Merge(string json) => _values = _values.Merge(new DynamicSettings(json));

		/// <summary>
		/// Saving runs first, so a storage failure leaves the cache unchanged. Subscribers always
		/// receive a global-scope snapshot, whichever scope changed.
		/// </summary>
		public async Task CommitAsync(CancellationToken cancellationToken = default)
		{
			if (Owner._storage != null)
			{
				await Owner._storage.SaveAsync(_updateScope, _values.Serialize(), cancellationToken).ConfigureAwait(false);
			}
			Owner._stored[_updateScope] = _values;
			Owner._changes.OnNext(Owner.GetSnapshotForGlobalScope());
		}

		public void Dispose()
		{
			// The flag makes sure the semaphore is released only once, even if Dispose is called
			// twice.
			if (!_disposed)
			{
				_disposed = true;
				Owner._updateLock.Release();
			}
		}
	}
}
