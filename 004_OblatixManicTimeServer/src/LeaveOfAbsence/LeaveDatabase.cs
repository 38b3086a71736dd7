/*
 * Stores leave records in a cached document database and, when a tenant is set, limits every read,
 * save and delete to that tenant's user. Configure must run before any other instance method,
 * because it builds the document database that those methods dereference. Saves and deletes are
 * serialized per leave id through a keyed async lock. Each save that does not throw passes the
 * record before and after the change to an observer once the lock is released. The DateOnly
 * helpers convert between DateOnly, DateTime and the shared Date type by way of midnight.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    /// <summary>
    /// Extensions for <see cref="DateOnly"/>.
    /// </summary>
    public static class DateOnlyExtensions
    {
        /// <summary>
        /// Converts date to date/time.
        /// </summary>
        public static DateTime ToDateTime(this DateOnly date)
        {
            // Midnight is used as the time of day; DateOnly.ToDateTime with a TimeOnly yields a
            // DateTime of unspecified kind.
            return date.ToDateTime(new TimeOnly(0, 0, 0));
        }

        /// <summary>
        /// Converts to date.
        /// </summary>
        public static Date ToDate(this DateOnly date)
        {
            // Goes through the midnight DateTime so the shared ToDate conversion does the work.
            return date.ToDateTime().ToDate();
        }

        /// <summary>
        /// Converts date to date only.
        /// </summary>
        public static DateOnly ToDateOnly(this Date date)
        {
            // DateOnly.FromDateTime drops the time part of the start date/time, keeping only the
            // calendar date.
            return DateOnly.FromDateTime(date.StartDateTime());
        }
    }

    /// <summary>
    /// Leave database.
    /// </summary>
    public class LeaveDatabase : IDocumentDatabase
    {
        /// <summary>
        /// The tenant is read from the accessor on every access, and null means no user filter, so
        /// all users' leave is visible.
        /// </summary>
        private Tenant? Tenant => _tenantAccessor.Tenant;

        private readonly AsyncLockWithKey _updateLock = new(true);
        private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
        private readonly TenantAccessor _tenantAccessor;
        /// <summary>
        /// Stays null until Configure runs; the other methods use the null-forgiving operator, so
        /// calling them first throws NullReferenceException.
        /// </summary>
        private DocumentDatabaseWithCaching<LeaveDto, int, LeaveDto>? _documentDatabase;
        private readonly IObserver<LeaveSaved> _leaveSavedObserver;

        /// <summary>
        /// Constructor.
        /// </summary>
        public LeaveDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, TenantAccessor tenantAccessor, IObserver<LeaveSaved> leaveSavedObserver)
        {
            _documentDatabaseFactory = documentDatabaseFactory;
            _tenantAccessor = tenantAccessor;
            _leaveSavedObserver = leaveSavedObserver;
        }

        /// <summary>
        /// Gets set of all leave.
        /// </summary>
        public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(LeaveDatabase) + "." + nameof(GetAllAsync)))
            {
                var tenantUserId = Tenant?.UserId;
                var leaveDtos = await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // With tenant user 7 and stored leave for users 7 and 9, only user 7's leave is
                // returned; with no tenant, every record is returned.
                return leaveDtos.Where(a => !tenantUserId.HasValue || a.UserId == tenantUserId).Select(a => a.CreateLeave()).ToArray();
            }
        }

        /// <summary>
        /// Gets leave by Id.
        /// </summary>
        public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(LeaveDatabase) + "." + nameof(GetAsync)))
            {
                var leaveDto = await _documentDatabase!.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
                // A missing record and another user's record both yield null, so callers cannot
                // tell the two apart.
                return leaveDto == null || (Tenant != null && leaveDto.UserId != Tenant.UserId) ? null : leaveDto.CreateLeave();
            }
        }

        /// <summary>
        /// Saves leave.
        /// </summary>
        public async Task<Leave> SaveAsync(Leave leave, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(LeaveDatabase) + "." + nameof(SaveAsync)))
            {
                Leave? leaveBefore;
                Leave? leaveAfter;
                // Locking on the id string keeps a concurrent save or delete of the same leave
                // from interleaving with this read-then-write sequence.
                using (await _updateLock.LockAsync(leave.Id.ToString(), cancellationToken).ConfigureAwait(false))
                {
                    var tenantUserId = Tenant?.UserId;
                    var leaveDto = await _documentDatabase!.GetSingleAsync(leave.Id, cancellationToken).ConfigureAwait(false);
                    // A record that is absent or has no stored timestamp is treated as new and
                    // created, so leaveBefore is null and the observer sees a creation.
                    if (leaveDto?.Timestamp == null)
                    {
                        leaveBefore = null;
                        leaveAfter = (await _documentDatabase!.CreateAsync(LeaveDto.Create(leave), cancellationToken).ConfigureAwait(false))?.CreateLeave();
                    }
                    else if (leaveDto == null || (tenantUserId.HasValue && leaveDto.UserId != tenantUserId))
                    {
                        // Reached when the stored record belongs to a different user than the
                        // current tenant's.
                        throw new DBConcurrencyException($"Leave {leaveDto.Id} not found");
                    }
                    else
                    {
                        leaveBefore = leaveDto.CreateLeave();
                        // If the update returns null, leaveAfter is null and so is the returned
                        // value.
                        leaveAfter = (await _documentDatabase!.UpdateAsync(LeaveDto.Create(leave), cancellationToken).ConfigureAwait(false))?.CreateLeave();
                    }
                }

                // Runs after the lock is released, so the observer does not hold up other saves of
                // the same id.
                _leaveSavedObserver.OnNext(new LeaveSaved(leaveBefore, leaveAfter));
                return leaveAfter!;
            }
        }

        /// <summary>
        /// Deletes leave.
        /// </summary>
        public async Task DeleteAsync(int id, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(LeaveDatabase) + "." + nameof(DeleteAsync)))
            {
                using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
                {
                    var leaveDto = await _documentDatabase!.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
                    // Deleting a missing record or another user's record does nothing and raises
                    // no error.
                    var leaveDtoForTenant = (leaveDto != null && (Tenant == null || leaveDto.UserId == Tenant.UserId)) ? leaveDto : null;
                    if (leaveDtoForTenant != null)
                        await _documentDatabase!.DeleteAsync(leaveDtoForTenant, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <inheritdoc/>
        public void Configure()
        {
            // The user id is stored as the document owner rather than in the body. The timestamp
            // is not serialized either: each new one is computed by parsing the current value as a
            // RandomSequence and formatting its Next value.
            var configuration = DocumentConfiguration.Create<LeaveDto>()
                .SetDocumentType("Leave")
                .SetId(e => e.Id)
                .SetComputedOwner(a => a.UserId.ToString())
                .DoNotSerialize(u => u.UserId)
                .SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
                .SetUpdatedUtcTime(e => e.UpdatedUtcTime)
                .DoNotSerialize(e => e.Timestamp)
                .SetUpdateDocumentMetadata((a, c) =>
                {
                    // Copies metadata back from the stored document into the DTO; Convert.ToInt32
                    // throws FormatException if the id or owner string is not numeric.
                    a.Id = Convert.ToInt32(c.Id);
                    a.UserId = Convert.ToInt32(c.Owner);
                    a.Timestamp = c.Timestamp;
                    a.UpdatedUtcTime = c.UpdatedUtcTime;
                    return a;
                });
            // The lambdas convert ids between int and string and read the id, parsed timestamp and
            // update time from a DTO.
            _documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
                    a => a,
                    a => Convert.ToInt32(a),
                    a => a,

                    a => Convert.ToString(a),
                    a => a.Id,
                    a => RandomSequence.Parse(a.Timestamp!),
                    a => a.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5)
                ));
        }
    }
}
