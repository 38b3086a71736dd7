using System.Collections.Concurrent;
using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The application's settings. A snapshot reads, from the weakest to the strongest: the defaults, the stored values
/// of the global scope, then of each further scope (such as ("User", id)), then the read-only sources (settings file,
/// environment). Updaters change the stored values of one scope; subscribers get the global snapshot after each commit.
/// </summary>
public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
{
	private readonly ConcurrentDictionary<SettingsScope, DynamicSettings> _stored = new();
	private readonly List<MemorySettingsSource> _readOnlySources = new();
	private readonly SemaphoreSlim _updateLock = new(1, 1);
	private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();

	public DynamicSettings Defaults { get; set; } = new();

	/// <summary>Gives the scopes of the current request or task; without it every snapshot is global.</summary>
	public ISettingsScopesAccessor ScopesAccessor { get; set; }

	public void AddReadOnlySource(MemorySettingsSource source)
	{
		lock (_readOnlySources)
		{
			_readOnlySources.Add(source);
		}
	}

	public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[] scopes = null, bool ignoreCache = false)
	{
		return new Snapshot(this, Compose(scopes ?? ScopesAccessor?.Scopes, null, null));
	}

	public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope scope) => GetSnapshot(new[] { scope });

	public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(new[] { SettingsScope.Global });

	/// <summary>The snapshot of the current user's scope when a request or task has one, else of the global scope.</summary>
	public IGlobalAppSettingsSnapshot GetUserOrGlobalPartSnapshot() => GetSnapshot();

	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
		GetUpdaterAsync(ScopesAccessor?.Scopes, null, cancellationToken);

	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope scope) => GetUpdaterAsync(new[] { scope });

	public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
		GetUpdaterAsync(new[] { SettingsScope.Global }, null, cancellationToken);

	/// <summary>An updater of <paramref name="updateScope"/>, by default the last of <paramref name="scopes"/>; one at a time.</summary>
	public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, SettingsScope updateScope = null, CancellationToken cancellationToken = default)
	{
		scopes = scopes is { Length: > 0 } ? scopes : new[] { SettingsScope.Global };
		await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		return new Updater(this, scopes, updateScope ?? scopes[^1]);
	}

	public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

	private DynamicSettings GetStored(SettingsScope scope) => _stored.GetValueOrDefault(scope) ?? new DynamicSettings();

	private DynamicSettings Compose(SettingsScope[] scopes, SettingsScope changedScope, DynamicSettings changed)
	{
		var result = Defaults;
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
			return _readOnlySources.Aggregate(new DynamicSettings(), (a, source) => a.Merge(source.Settings));
		}
	}

	private class Snapshot : IGlobalAppSettingsSnapshot
	{
		protected readonly GlobalAppSettings Owner;

		public Snapshot(GlobalAppSettings owner, DynamicSettings settings)
		{
			Owner = owner;
			Settings = settings;
		}

		protected virtual DynamicSettings Settings { get; }

		public object Get(string key) => Settings.GetToken(key);

		public T Get<T>(string key)
		{
			var token = Settings.GetToken(key);
			return token == null ? default : token.ToObject<T>(JsonSettings.DefaultSerializer);
		}

		public bool CanUpdate(string key) => Owner.ReadOnlySettings().GetToken(key) == null;
	}

	private class Updater : Snapshot, IGlobalAppSettingsUpdater
	{
		private readonly SettingsScope[] _scopes;
		private readonly SettingsScope _updateScope;
		private DynamicSettings _values;
		private bool _disposed;

		public Updater(GlobalAppSettings owner, SettingsScope[] scopes, SettingsScope updateScope)
			: base(owner, null)
		{
			_scopes = scopes;
			_updateScope = updateScope;
			_values = owner.GetStored(updateScope);
		}

		protected override DynamicSettings Settings => Owner.Compose(_scopes.Append(_updateScope).ToArray(), _updateScope, _values);

		public void Update(string key, object value) => _values = _values.Update(key, value);

		public void Delete(string key) => _values = _values.Delete(key);

		public void Merge(string json) => _values = _values.Merge(new DynamicSettings(json));

		public Task CommitAsync(CancellationToken cancellationToken = default)
		{
			Owner._stored[_updateScope] = _values;
			Owner._changes.OnNext(Owner.GetSnapshotForGlobalScope());
			return Task.CompletedTask;
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;
				Owner._updateLock.Release();
			}
		}
	}
}
