/*
 * Answers permission checks for the current request's user. The operations are resolved once per
 * Authorizer instance into a dictionary keyed by resource, and each check then looks up one
 * resource key in it. Resolution takes one of two paths. Demo requests get the permissions of a
 * fixed server role on the server resource only. Other requests read from the shared
 * AuthorizerCache, which is refreshed when it is older than one minute. Overloads without a
 * resource key check against ResourceKey.Server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Server.Security
{
    public class Authorizer : IAuthorizer
    {
        private readonly RequestStore _requestStore;
        private readonly AuthorizerCache _authorizerCache;
        private readonly AsyncLock asyncLock = new();
        /// <summary>
        /// Stays null until the first lookup, is filled under asyncLock, then is reused for the
        /// rest of this instance's life, so later cache refreshes are not seen through it.
        /// </summary>
        private Dictionary<ResourceKey, HashSet<Operation>>? _authorizedOperations;
        /// <summary>
        /// Shared fallback for resource keys absent from the dictionary, so lookups never return
        /// null.
        /// </summary>
        private static readonly HashSet<Operation> NoAuthorizedOperations = new();

        /// <summary>
        /// Max age passed to RefreshIfStaleAsync on both cache paths.
        /// </summary>
        private static readonly TimeSpan AuthorizerCacheMaxAge = TimeSpan.FromMinutes(1);

        public Authorizer(RequestStore requestStore, AuthorizerCache authorizerCache)
        {
            _requestStore = requestStore;
            _authorizerCache = authorizerCache;
        }

        public async Task<bool> IsAuthorizedAsync(
            Operation operation, CancellationToken cancellationToken)
        {
            return await IsAuthorizedAsync(ResourceKey.Server, operation, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> IsAuthorizedAsync(
            ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken)
        {
            // A null user short-circuits to true before any lookup, so AssertAuthorizationAsync
            // also passes. Otherwise the operation map is loaded or reused, and membership is
            // tested.
            return _requestStore.User == null ||
                (await GetAuthorizedOperationsHashSetAsync(resourceKey, cancellationToken).ConfigureAwait(false)).Contains(operation);
        }

        public async Task AssertAuthorizationAsync(
            Operation operation, CancellationToken cancellationToken)
        {
            await AssertAuthorizationAsync(ResourceKey.Server, operation, cancellationToken).ConfigureAwait(false);
        }

        public async Task AssertAuthorizationAsync(ResourceKey resourceKey,
            Operation operation, CancellationToken cancellationToken)
        {
            if (!await IsAuthorizedAsync(resourceKey, operation, cancellationToken).ConfigureAwait(false))
            {
                // Raised whenever the check fails; the message names only the operation, not the
                // resource.
                throw new System.Security.SecurityException($"Unauthorized operation: {operation}");
            }
        }

        public async Task<Operation[]> GetAuthorizedOperationsAsync(
            CancellationToken cancellationToken)
        {
            return await GetAuthorizedOperationsAsync(
                ResourceKey.Server, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Operation[]> GetAuthorizedOperationsAsync(
            ResourceKey resourceKey, CancellationToken cancellationToken)
        {
            var authorizedOperations = await GetAuthorizedOperationsHashSetAsync(
                    resourceKey, cancellationToken).ConfigureAwait(false);
            // Copies the set into a new array; element order follows HashSet enumeration.
            return authorizedOperations.ToArray();
        }

        public async Task<string[]> GetAuthorizedResourceIdsAsync(
            ResourceType resourceType, Operation operation, CancellationToken cancellationToken)
        {
            using (Profiler.Task("Authorizer.GetAuthorizedResourceIds"))
            {
                // Refreshes before reading. Unlike IsAuthorizedAsync there is no null-user branch
                // here; the null-forgiving access assumes a user is set. The result is not stored
                // in _authorizedOperations.
                await _authorizerCache.RefreshIfStaleAsync(
                    AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
                return _authorizerCache.GetAuthorizedResourceIds(
                    _requestStore.User!.UserId, resourceType, operation);
            }
        }

        private async Task<Dictionary<ResourceKey, HashSet<Operation>>>
            DoGetAuthorizedOperationsAsync(RequestStore requestStore, CancellationToken cancellationToken)
        {
            using (Profiler.Task("Authorizer.DoGetAuthorizedOperations"))
            {
                // IsDemoAdmin is tri-state, and null means the non-demo path. For example, true
                // gives Administrator whatever DemoUserRole is. False with DemoUserRole 1 gives
                // AnonymousAdmin, and false with any other role gives AnonymousRegular.
                if (requestStore.IsDemoAdmin != null)
                {
                    var serverRoleId = requestStore.IsDemoAdmin == true
                        ? ServerRole.Administrator.ServerRoleId
                        : requestStore.DemoUserRole == 1
                            ? ServerRole.AnonymousAdmin.ServerRoleId
                            : ServerRole.AnonymousRegular.ServerRoleId;
                    // Only the server key is filled, so demo checks on any other resource key fall
                    // back to the empty set and are denied.
                    return new Dictionary<ResourceKey, HashSet<Operation>>() { {
                        ResourceKey.Server, ServerRole.Get(serverRoleId).Permissions.ToHashSet() } };
                }

                await _authorizerCache.RefreshIfStaleAsync(
                    AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
                return _authorizerCache.GetAuthorizedOperations(requestStore.User!.UserId);
            }
        }

        private async Task<Dictionary<ResourceKey, HashSet<Operation>>> GetAuthorizedOperationsDicAsync(
            CancellationToken cancellationToken)
        {
            // Serializes the first load, so concurrent calls on this instance do not each query
            // the cache. Later calls still take the lock but return the stored map.
            using (await asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                if (_authorizedOperations == null)
                {
                    _authorizedOperations = await DoGetAuthorizedOperationsAsync(
                        _requestStore, cancellationToken).ConfigureAwait(false);
                }
                return _authorizedOperations; // Returns non-null reference
            }
        }

        private async Task<HashSet<Operation>> GetAuthorizedOperationsHashSetAsync(
            ResourceKey resourceKey, CancellationToken cancellationToken)
        {
            var dictionary = await GetAuthorizedOperationsDicAsync(cancellationToken).ConfigureAwait(false);

            // A missing key yields the shared empty set, which turns into a plain denial rather
            // than an error.
            return dictionary.GetValueOrDefault(resourceKey) ?? NoAuthorizedOperations;
        }
    }
}
