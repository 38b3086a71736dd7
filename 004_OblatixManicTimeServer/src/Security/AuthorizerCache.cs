/*
 * Caches, per member, which operations are allowed on which resources, built from the server role
 * memberships in the database plus a default server role read from global app settings.
 * RefreshIfStaleAsync rebuilds every lookup table under an async lock when the last build is older
 * than the given age or has been cleared. On its first full run it also subscribes to settings and
 * membership change streams, whose handlers clear the build stamp so the next refresh reloads.
 * Readers query the tables without the lock and fall back to default-role answers. While the cache
 * is disabled, every refresh call rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Security;

public class AuthorizerCache : IDisposable, ICacheThingsAsync
{
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IObservable<ServerSettingsChanged> _serverSettingsChangedObservable;
	private readonly IObservable<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObservable;
	private readonly AsyncLock _refreshLock = new();
	private bool _cacheEnabled = true;
	private Dictionary<int, Dictionary<ResourceKey, HashSet<Operation>>>? _authorizedOperationsByMemberId;
	private readonly static string[] NoAuthorizedResourceIds = new string[0];
	private Dictionary<(int MemberId, ResourceType ResourceType, Operation Operation), string[]>? _authorizedResourceIds;
	private Dictionary<(ResourceType ResourceType, Operation Operation), string[]>? _defaultAuthorizedResourceIds;
	private Stopwatch? _timeSinceLastFullUpdate;
	private Dictionary<ResourceKey, HashSet<Operation>>? _defaultAuthorizedOperations;
	private IDisposable? _serverSettingsChangedSubscription;
	private IDisposable? _serverRoleMembersUpdatedSubscription;
	/// <summary>
	/// Starts at 0, so the first settings event with a non-zero default role id invalidates.
	/// </summary>
	private int _defaultRoleId;

	public AuthorizerCache(ServerRoleDatabase serverRoleDatabase, GlobalAppSettings globalAppSettings, IObservable<ServerSettingsChanged> serverSettingsChangedObservable, IObservable<ServerRoleMembersUpdated> serverRoleMembersUpdatedObservable)
	{
		_serverRoleDatabase = serverRoleDatabase;
		_globalAppSettings = globalAppSettings;
		_serverSettingsChangedObservable = serverSettingsChangedObservable;
		_serverRoleMembersUpdatedObservable = serverRoleMembersUpdatedObservable;
	}

	public async Task RefreshIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken = default)
	{
		// Lock-free fast path. A null stopwatch means no build yet or an invalidated cache.
		if (_cacheEnabled && _timeSinceLastFullUpdate is { } stopwatch && stopwatch.Elapsed < maxAge)
		{
			return;
		}

		using var profilerTask = Profiler.Task("AuthorizerCache.RefreshIfStale");
		using var refreshLock = await _refreshLock.LockAsync(cancellationToken).ConfigureAwait(false);
		// Checked again because another caller may have finished a refresh while this one waited
		// for the lock.
		if (_cacheEnabled && _timeSinceLastFullUpdate is { } stopwatch2 && stopwatch2.Elapsed < maxAge)
		{
			return;
		}

		// ??= subscribes only once. The subscriptions live until Dispose.
		_serverSettingsChangedSubscription ??= _serverSettingsChangedObservable.Subscribe(OnServerSettingsChanged);
		_serverRoleMembersUpdatedSubscription ??= _serverRoleMembersUpdatedObservable.Subscribe(OnServerRoleMembersUpdated);
		var defaultServerRole = ServerRole.Get(_globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId());
		var defaultOperations = defaultServerRole.Permissions.ToHashSet();
		_defaultAuthorizedOperations = new Dictionary<ResourceKey, HashSet<Operation>>
		{
			[ResourceKey.Server] = defaultOperations
		};
		// Every default-role permission maps to the server resource id alone.
		_defaultAuthorizedResourceIds = defaultServerRole.Permissions.ToDictionary(operation => (type: ResourceKey.Server.Type, operation: operation), _ => new[] { ResourceKey.Server.Id });
		var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);
		// Groups by member, then by resource. Permissions from several roles on one resource are
		// unioned into one set.
		var authorizedOperationsByMemberId = serverRoleMembers.GroupBy(member => member.MemberId).ToDictionary(memberGroup => memberGroup.Key, memberGroup => memberGroup.GroupBy(member => member.ResourceRoleKey.ResourceKey).ToDictionary(resourceGroup => resourceGroup.Key, resourceGroup => resourceGroup.SelectMany(member => ServerRole.Get(member.ResourceRoleKey.RoleId).Permissions).ToHashSet()));
		// Members without a server entry get the default operations. This is the same HashSet
		// instance held in the default table, so mutating it changes both.
		foreach (var item in authorizedOperationsByMemberId)
		{
			if (!item.Value.ContainsKey(ResourceKey.Server))
			{
				item.Value.Add(ResourceKey.Server, defaultOperations);
			}
		}

		// Each table is fully built before it is assigned, so lock-free readers never see a
		// half-filled dictionary.
		_authorizedOperationsByMemberId = authorizedOperationsByMemberId;
		// Flattens each membership into one row per permitted operation, then collects distinct
		// resource ids per key. Example: member 3 with roles on resources "a" and "b" that both
		// grant one operation yields (3, type, operation) mapped to ["a", "b"].
		_authorizedResourceIds = serverRoleMembers.SelectMany(member => ServerRole.Get(member.ResourceRoleKey.RoleId).Permissions, (member, operation) => (Member: member, Operation: operation)).GroupBy(entry => (MemberId: entry.Member.MemberId, ResourceType: entry.Member.ResourceRoleKey.ResourceKey.Type, Operation: entry.Operation))
			.ToDictionary(group => group.Key, group => group.Select(entry => entry.Member.ResourceRoleKey.ResourceKey.Id).Distinct().ToArray());
		// Set last, so the fast path skips only once all the tables exist.
		_timeSinceLastFullUpdate = Stopwatch.StartNew();
	}

	public Dictionary<ResourceKey, HashSet<Operation>>? GetAuthorizedOperations(int memberId)
	{
		// Returns null only before the first refresh.
		return _authorizedOperationsByMemberId?.GetValueOrDefault(memberId) ?? _defaultAuthorizedOperations;
	}

	public string[]? GetAuthorizedResourceIds(int memberId, ResourceType resourceType, Operation operation)
	{
		// Lookup order is the member's own entry, then the default role's server-only entry, then
		// an empty array, so the result is never null.
		return _authorizedResourceIds?.GetValueOrDefault((memberId, resourceType, operation))
			?? _defaultAuthorizedResourceIds?.GetValueOrDefault((resourceType, operation))
			?? NoAuthorizedResourceIds;
	}

	public void Dispose()
	{
		_serverSettingsChangedSubscription?.Dispose();
		_serverRoleMembersUpdatedSubscription?.Dispose();
		_refreshLock?.Dispose();
	}

	public async Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
	{
		using var refreshLock = await _refreshLock.LockAsync(cancellationToken).ConfigureAwait(false);
		_cacheEnabled = enabled;
		// Default tables are kept, so every member gets default answers until the next refresh.
		_authorizedOperationsByMemberId = new();
		_authorizedResourceIds = new();
		_timeSinceLastFullUpdate = null;
	}

	private void OnServerSettingsChanged(ServerSettingsChanged serverSettingsChanged)
	{
		if (serverSettingsChanged.ServerSettings.DefaultRoleId != _defaultRoleId)
		{
			_defaultRoleId = serverSettingsChanged.ServerSettings.DefaultRoleId;
			// Not awaited. Because it waits on the refresh lock, it lands after any running
			// rebuild and is not overwritten by that rebuild's stamp.
			InvalidateCacheAsync().Forget();
		}
	}

	private void OnServerRoleMembersUpdated(ServerRoleMembersUpdated serverRoleMembersUpdated)
	{
		InvalidateCacheAsync().Forget();
	}

	private async Task InvalidateCacheAsync()
	{
		using var refreshLock = await _refreshLock.LockAsync(CancellationToken.None).ConfigureAwait(false);
		// Cached data is still served until the next RefreshIfStaleAsync call rebuilds it,
		// whatever its maxAge.
		_timeSinceLastFullUpdate = null;
	}
}
