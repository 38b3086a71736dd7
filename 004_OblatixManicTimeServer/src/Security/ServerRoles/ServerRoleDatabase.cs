/*
 * Stores which members hold which server role on which resource, with one document per (role,
 * resource type, resource id, member). The four values are packed into a comma-separated document
 * id and read back from that id on load. Those four fields are not serialized. A shorter index
 * without the member groups every member of one role on one resource, and the add, set, get and
 * remove calls use it. Every successful insert, and every delete that removes at least one
 * document, pushes the same empty ServerRoleMembersUpdated instance to the observer. Cleanup of
 * deleted users reads the user database and removes those users from every role.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
    public class ServerRoleDatabase : IDocumentDatabase
    {
        /// <summary>
        /// The event carries no data, so one static instance is reused for every notification.
        /// </summary>
        private static readonly ServerRoleMembersUpdated ServerRoleMembersUpdatedInstance = new ServerRoleMembersUpdated();
        private readonly DocumentDatabase _documentDatabase;
        private readonly IObserver<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObserver;
        private readonly IUserDatabase _userDatabase;

        public ServerRoleDatabase(DocumentDatabase documentDatabase, IObserver<ServerRoleMembersUpdated> serverRoleMembersUpdatedObserver, IUserDatabase userDatabase)
        {
            _documentDatabase = documentDatabase;
            _serverRoleMembersUpdatedObserver = serverRoleMembersUpdatedObserver;
            _userDatabase = userDatabase;
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            // A HashSet makes the membership test in the next query a constant-time lookup for
            // each member.
            var deletedUserIds = (await _userDatabase.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, cancellationToken).ConfigureAwait(false)).Select(a => a.UserId).ToHashSet();
            // Distinct keeps a user who holds several roles to one call, because that call already
            // removes the user from every role.
            foreach (var memberId in (await GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false)).Select(a => a.MemberId).Where(deletedUserIds.Contains).Distinct())
            {
                await RemoveUserFromAllServerRolesAsync(memberId, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ServerRoleDatabase.RemoveUserFromAllServerRoles"))
            {
                // This loads every membership document and filters by member in memory. No index
                // covers the member id alone.
                var memberDtos = await _documentDatabase.GetAsync<ServerRoleMemberDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                var computedIds = memberDtos.Where(a => a.MemberId == userId).Select(a => ServerRoleMemberDto.GetComputedId(a.ServerRoleId, a.ResourceType, a.ResourceId, a.MemberId)).ToArray();
                if (computedIds.Length != 0)
                {
                    // A notification is sent only when the store reports at least one deleted
                    // document.
                    var deletedCnt = await _documentDatabase.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIds(computedIds), cancellationToken).ConfigureAwait(false);
                    if (deletedCnt > 0)
                    {
                        _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
                    }
                }
            }
        }

        public async Task AddMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
        {
            using (Profiler.Task("ServerRoleDatabase.AddMembers"))
            {
                // A null or empty list returns without touching the store or the observer.
                if (memberIds == null || memberIds.Length == 0)
                {
                    return;
                }
                // Except removes members who already exist and also collapses duplicates.
                // Requested [3, 3, 5] with existing [5] leaves [3] to insert.
                var toAdd = memberIds.Except(await GetServerRoleMembersAsync(resourceRoleKey, cancellationToken).ConfigureAwait(false)).ToArray();
                await InsertServerRoleMembersAsync(resourceRoleKey, cancellationToken, toAdd).ConfigureAwait(false);
            }
        }


        public async Task SetMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
        {
            using (Profiler.Task("ServerRoleDatabase.SetMembers"))
            {
                // A null list throws, but an empty list is accepted and clears every member of the
                // role.
                if (memberIds == null)
                {
                    throw new ArgumentNullException(nameof(memberIds));
                }
                var serverRoleIndex = ServerRoleMemberDto.GetComputedIndex(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id);
                // Deleting by index removes every current member of this role and resource before
                // the new list is inserted, so the result is exactly memberIds.
                var deletedCnt = await _documentDatabase.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIndexes(new[] { serverRoleIndex }), cancellationToken).ConfigureAwait(false);
                if (deletedCnt > 0)
                {
                    _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
                }
                // Inserts happen after the delete. Each one raises its own notification on top of
                // the single one for the delete.
                await InsertServerRoleMembersAsync(resourceRoleKey, cancellationToken, memberIds).ConfigureAwait(false);
            }
        }

        public async Task RemoveMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
        {
            using (Profiler.Task("ServerRoleDatabase.RemoveMembers"))
            {
                if (memberIds == null || memberIds.Length == 0)
                {
                    return;
                }
                // Ids are deleted 50 at a time. For example, 120 members give batches of 50, 50
                // and 20, and any batch that deletes something sends one notification.
                foreach (var batch in memberIds.Batch(50))
                {
                    var ids = batch.Select(a => ServerRoleMemberDto.GetComputedId(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id, a)).ToArray();
                    var deletedCnt = await _documentDatabase.DeleteAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIds(ids), cancellationToken).ConfigureAwait(false);
                    if (deletedCnt > 0)
                    {
                        _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
                    }
                }
            }
        }

        public async Task<int[]> GetServerRoleMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ServerRoleDatabase.GetServerRoleMembers(ResourceRoleKey)"))
            {
                // The index lookup returns only members of this exact role, resource type and
                // resource id.
                var memberDtos = await _documentDatabase.GetAsync<ServerRoleMemberDto>(DocumentQuery.All.WithIndex(ServerRoleMemberDto.GetComputedIndex(resourceRoleKey.RoleId, (int)resourceRoleKey.ResourceKey.Type, resourceRoleKey.ResourceKey.Id)), cancellationToken).ConfigureAwait(false);
                return memberDtos.Select(a => a.MemberId).ToArray();
            }
        }

        public async Task<ServerRoleMember[]> GetServerRoleMembersAsync(CancellationToken cancellationToken = default)
        {
            using (Profiler.Task("ServerRoleDatabase.GetServerRoleMembers"))
            {
                var memberDtos = await _documentDatabase.GetAsync<ServerRoleMemberDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                // Each DTO becomes a ServerRoleMember with its ResourceRoleKey rebuilt from the
                // stored role, type and resource id.
                return memberDtos.Select(a => a.CreateServerRoleMember()).ToArray();
            }
        }

        private async Task InsertServerRoleMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, int[] memberIds)
        {
            using (Profiler.Task("ServerRoleDatabase.InsertServerRoleMembers"))
            {
                foreach (var memberId in memberIds)
                {
                    // Each member is created one at a time, with a notification after each create.
                    await _documentDatabase.CreateAsync(new ServerRoleMemberDto
                    {
                        MemberId = memberId,
                        ResourceId = resourceRoleKey.ResourceKey.Id,
                        ResourceType = (int)resourceRoleKey.ResourceKey.Type,
                        ServerRoleId = resourceRoleKey.RoleId
                    }, cancellationToken).ConfigureAwait(false);
                    _serverRoleMembersUpdatedObserver.OnNext(ServerRoleMembersUpdatedInstance);
                }
            }
        }

        void IDocumentDatabase.Configure()
        {
            // Registers the document type "ServerRoleMember", how its id and index are computed,
            // and how its fields are rebuilt on load.
            _documentDatabase.Configure<ServerRoleMemberDto>(
                DocumentConfiguration.Create<ServerRoleMemberDto>()
                    .SetDocumentType("ServerRoleMember")
                    .SetComputedId(a => ServerRoleMemberDto.GetComputedId(a.ServerRoleId, a.ResourceType, a.ResourceId, a.MemberId))
                    .SetComputedIndex(a => ServerRoleMemberDto.GetComputedIndex(a.ServerRoleId, a.ResourceType, a.ResourceId))
                    .DoNotSerialize(u => u.ServerRoleId)
                    .DoNotSerialize(u => u.MemberId)
                    .DoNotSerialize(u => u.ResourceType)
                    .DoNotSerialize(u => u.ResourceId)
                    .SetUpdateDocumentMetadata((a, b) =>
                    {
                        // When a document is loaded, each field is parsed back from its id. Id
                        // "2,1,abc,7" gives role 2, member 7, type 1 and resource "abc".
                        a.ServerRoleId = ServerRoleMemberDto.GetServerRoleIdFromComputedId(b.Id);
                        a.MemberId = ServerRoleMemberDto.GetMemberIdFromComputedId(b.Id);
                        a.ResourceType = ServerRoleMemberDto.GetResourceTypeFromComputedId(b.Id);
                        a.ResourceId = ServerRoleMemberDto.GetResourceIdFromComputedId(b.Id);
                        return a;
                    }));
        }
    }

    /// <summary>
    /// An immutable pairing of a role-on-resource key with one member id, returned by the
    /// unfiltered member query.
    /// </summary>
    public class ServerRoleMember
    {
        public ResourceRoleKey ResourceRoleKey { get; }
        public int MemberId { get; }

        public ServerRoleMember(ResourceRoleKey resourceRoleKey, int memberId)
        {
            ResourceRoleKey = resourceRoleKey;
            MemberId = memberId;
        }
    }

    public class ServerRoleMemberDto
    {
        public int ServerRoleId { get; set; }
        public int MemberId { get; set; }
        public int ResourceType { get; set; }
        public string ResourceId { get; set; }

        public static string GetComputedId(int serverRoleId, int resourceType, string resourceId, int memberId)
        {
            // For example, role 2, type 1, resource "abc" and member 7 give "2,1,abc,7".
            return $"{serverRoleId},{resourceType},{resourceId},{memberId}";
        }

        public static string GetComputedIndex(int serverRoleId, int resourceType, string resourceId)
        {
            // This is the id without the member part, for example "2,1,abc", so it groups all
            // members of one role on one resource.
            return $"{serverRoleId},{resourceType},{resourceId}";
        }

        public static int GetServerRoleIdFromComputedId(string computedId)
        {
            return int.Parse(GetValueFromComputedId(computedId, 0));
        }

        public static int GetResourceTypeFromComputedId(string computedId)
        {
            return int.Parse(GetValueFromComputedId(computedId, 1));
        }

        public static string GetResourceIdFromComputedId(string computedId)
        {
            return GetValueFromComputedId(computedId, 2);
        }

        public static int GetMemberIdFromComputedId(string computedId)
        {
            return int.Parse(GetValueFromComputedId(computedId, 3));
        }

        private static string GetValueFromComputedId(string computedId, int index)
        {
            // The positions line up only when the resource id has no comma. A comma in it would
            // shift the member part to another index.
            return computedId.Split(',')[index];
        }
    }

    public static class ServerRoleMemberDtoExtensions
    {
        public static ServerRoleMember CreateServerRoleMember(this ServerRoleMemberDto dto)
        {
            // A null DTO maps to a null member instead of throwing.
            if (dto == null)
            {
                return null;
            }
            return new ServerRoleMember(new ResourceRoleKey(new ResourceKey((ResourceType)dto.ResourceType, dto.ResourceId), dto.ServerRoleId), dto.MemberId);
        }
    }

    /// <summary>
    /// An empty marker type; only its arrival at the observer carries meaning.
    /// </summary>
    public class ServerRoleMembersUpdated
    {
    }
}
