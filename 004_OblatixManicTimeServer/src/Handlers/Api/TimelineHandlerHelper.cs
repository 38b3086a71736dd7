/*
 * Loads single timelines for API handlers, with their environment and owner, after checking the
 * caller's access, and deletes timelines under an update lock. Lookup by key feeds the overload
 * that takes a timeline, so both paths run the same null check, environment load and access
 * assertion, in that order. Deletion takes the lock first and keeps it until the delete returns.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    /// <summary>
    /// IsUpdating reflects whether the timeline is locked; it is false whenever lock state was not
    /// requested.
    /// </summary>
    public record GetTimelineResult(Timeline Timeline, TimelineEnvironment TimelineEnvironment, ServerUser Owner, bool IsUpdating);

    public class TimelineHandlerHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineLockService _timelineLockService;
        private readonly IUserDatabase _userDatabase;

        public TimelineHandlerHelper(ITimelineService timelineService, TimelineServiceHelper timelineServiceHelper,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineLockService timelineLockService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineLockService = timelineLockService;
            _userDatabase = userDatabase;
        }

        /// <summary>
        /// A missing key throws NotFoundException naming the key before the other overload is
        /// reached.
        /// </summary>
        public async Task<GetTimelineResult> GetTimelineAsync(string timelineKey, TimelineAccessType accessType, bool includeLockState, CancellationToken cancellationToken) =>
            await GetTimelineAsync(await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) ??
                throw new NotFoundException("Timeline does not exist: " + timelineKey), accessType, includeLockState, cancellationToken).ConfigureAwait(false);

        public async Task<GetTimelineResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType, bool includeLockState, CancellationToken cancellationToken)
        {
            // Covers callers that pass a timeline object directly, which may be null.
            if (timeline == null)
            {
                throw new NotFoundException("Timeline does not exist.");
            }

            var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
            // The access check comes before the owner lookup and before the lock state is read.
            await _timelineServiceHelper.AssertAccessToTimelineAsync(timeline, environment, accessType, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives a null owner when the user database returns no user for the
            // id, and throws if it returns more than one.
            var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();
            // When includeLockState is false, the lock service is not queried at all.
            return new GetTimelineResult(timeline, environment, owner, includeLockState && _timelineLockService.IsTimelineLocked(timeline.TimelineKey));
        }

        public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // The lock is requested with a ten-second timeout and, through using, held until the
            // method exits, so the access check and the delete both act on the locked timeline.
            using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, System.TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            // Write access is checked on the timeline returned with the lock, not on a separate
            // lookup.
            await _timelineServiceHelper.AssertAccessToTimelineAsync(timelineLock.Timeline, TimelineAccessType.Write, cancellationToken).ConfigureAwait(false);
            // The delete is recorded with the reason "UserRequest".
            await _timelineService.DeleteTimelineAsync(timelineKey, "UserRequest", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
