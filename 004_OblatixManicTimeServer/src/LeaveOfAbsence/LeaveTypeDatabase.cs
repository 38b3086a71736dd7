/*
 * Stores leave types as documents in a caching document database, with the current tenant's user
 * id as owner. Configure must run first: it builds the document mapping and the cached database
 * that every other method reads. Reads filter by owner so a user sees only their own types, while
 * saves and deletes take a per-id async lock, reload the stored document and check its owner
 * before changing it. LeaveTypeDto is the stored shape and converts to and from the LeaveType
 * domain object.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;


namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveTypeDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
        private readonly TenantAccessor _tenantAccessor;
        /// <summary>
        /// Locked with the leave type id as key in SaveAsync and DeleteAsync, around each
        /// read-check-write on that id.
        /// </summary>
        private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);
        /// <summary>
        /// Null until Configure runs.
        /// </summary>
        private DocumentDatabaseWithCaching<LeaveTypeDto, int, LeaveTypeDto> _documentDatabase;

        private Tenant Tenant => _tenantAccessor.Tenant;

        public LeaveTypeDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, TenantAccessor tenantAccessor)
        {
            _documentDatabaseFactory = documentDatabaseFactory;
            _tenantAccessor = tenantAccessor;
        }

        public async Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(LeaveTypeDatabase)}.GetAllAsync"))
            {
                // With no tenant the user id is null, which matches only documents that have no
                // owner.
                var userId = Tenant?.UserId;
                var dtos = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                return dtos
                    .Where(a => a.OwnerId == userId)
                    .Select(a => a.CreateLeaveType())
                    .ToArray();
            }
        }

        /// <summary>
        /// Filters by the given user rather than the current tenant, so it can read another user's
        /// types.
        /// </summary>
        public async Task<LeaveType[]> GetByUserAsync(int userId, CancellationToken cancellationToken)
        {
            var dtos = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return dtos.Where(a => a.OwnerId == userId).Select(a => a.CreateLeaveType()).ToArray();
        }

        public async Task<LeaveType> GetAsync(int id, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(LeaveTypeDatabase)}.{nameof(GetAsync)}"))
            {
                var dto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
                // A type owned by someone else is reported as missing: owner 7 read by tenant user
                // 9 returns null, just as an unknown id does.
                if (dto == null || dto.OwnerId != Tenant?.UserId)
                    return null;
                return dto.CreateLeaveType();
            }
        }

        public async Task<LeaveType> SaveAsync(LeaveType leaveType, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(LeaveTypeDatabase)}.{nameof(SaveAsync)}"))
            using (await _updateLock.LockAsync(leaveType.Id.ToString(), cancellationToken).ConfigureAwait(false))
            {
                var userId = Tenant?.UserId;

                var existingTypeDto = await _documentDatabase.GetSingleAsync(leaveType.Id, cancellationToken).ConfigureAwait(false);
                // No stored document, or one without a timestamp, is treated as new and created
                // with the supplied id.
                if (existingTypeDto?.Timestamp == null)
                {
                    var createdDto = await _documentDatabase.CreateAsync(LeaveTypeDto.Create(leaveType, userId), cancellationToken).ConfigureAwait(false);
                    return createdDto.CreateLeaveType();
                }

                // An existing type owned by another user fails the save instead of being
                // overwritten.
                if (existingTypeDto.OwnerId != userId)
                    throw new DBConcurrencyException($"Leave type {existingTypeDto.Id} not found");

                var updatedDto = await _documentDatabase.UpdateAsync(LeaveTypeDto.Create(leaveType, userId), cancellationToken).ConfigureAwait(false);
                return updatedDto.CreateLeaveType();
            }
        }

        public async Task DeleteAsync(int id, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(LeaveTypeDatabase)}.{nameof(DeleteAsync)}"))
            using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
            {
                var dto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
                // Missing or foreign types are skipped silently, so deleting twice is harmless.
                if (dto == null || dto.OwnerId != Tenant?.UserId)
                    return;
                await _documentDatabase.DeleteAsync(dto, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
        {
            var userId = Tenant?.UserId;
            // A null user id here would match ownerless documents instead of the deleted user's.
            if (!userId.HasValue)
                throw new InvalidOperationException("Tenant should never be null when deleting all leave types of deleted user");
            
            var leaveTypeDtos = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var ids = leaveTypeDtos
                .Where(a => a.OwnerId == userId)
                .Select(a => a.Id)
                .ToArray();

            // Deleted one by one through DeleteAsync, so each takes its id lock and rechecks
            // ownership.
            foreach (var id in ids)
                await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }

        public void Configure()
        {
            // Ids come from the caller, not the store; owner and timestamp live in document
            // metadata rather than the serialized body, and each write advances the timestamp by
            // parsing it as a RandomSequence and taking its Next.
            var documentConfiguration = DocumentConfiguration.Create<LeaveTypeDto>()
                .SetDocumentType("LeaveType")
                .SetId(lt => lt.Id, isGenerated: false)
                .SetComputedOwner(a => a.OwnerId?.ToString())
                .DoNotSerialize(lt => lt.OwnerId)
                .SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
                .SetUpdatedUtcTime(lt => lt.UpdatedUtcTime, false)
                .DoNotSerialize(e => e.Timestamp)
                .SetUpdateDocumentMetadata((a, metadata) =>
                {
                    // Copies store metadata back onto the DTO so returned objects carry the stored
                    // id, owner, timestamp and update time; a null owner stays null.
                    a.Id = Convert.ToInt32(metadata.Id);
                    a.OwnerId = metadata.Owner == null ? (int?)null : Convert.ToInt32(metadata.Owner);
                    a.Timestamp = metadata.Timestamp;
                    a.UpdatedUtcTime = metadata.UpdatedUtcTime;
                    return a;
                });

            _documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(
                documentConfiguration,
                a => a,
                Convert.ToInt32,
                a => a,
                Convert.ToString,
                a => a.Id,
                a => RandomSequence.Parse(a.Timestamp),
                a => a.UpdatedUtcTime,
                TimeSpan.FromMinutes(5)));
        }
    }

    public class LeaveTypeDto
    {
        public int Id { get; set; }

        public int? OwnerId { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public string Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public LeaveType CreateLeaveType()
        {
            return new LeaveType(Id, Name, Color, RandomSequence.Parse(Timestamp), UpdatedUtcTime);
        }

        /// <summary>
        /// Timestamp is formatted from the domain object's sequence, or null when it has none; the
        /// owner comes from the caller.
        /// </summary>
        public static LeaveTypeDto Create(LeaveType leaveType, int? ownerId)
        {
            return new LeaveTypeDto
            {
                Id = leaveType.Id,
                OwnerId = ownerId,
                Name = leaveType.Name,
                Color = leaveType.Color,
                Timestamp = leaveType.Timestamp?.Format(),
                UpdatedUtcTime = leaveType.UpdatedUtcTime,
            };
        }
    }
}
