/*
 * Lists timelines for API handlers, filtered by optional key, ownership, environment and schema,
 * and optionally narrowed to those the current user can see. It returns them together with all
 * environments and their owners. Owners are fetched in one call for the distinct owner ids that
 * remain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    public record GetTimelinesResult(Timeline[] Timelines, TimelineEnvironment[] TimelineEnvironments, Dictionary<int, ServerUser> Users);

    public class TimelinesHandlerHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly IUserDatabase _userDatabase;
        private readonly RequestStore _requestStore;

        public TimelinesHandlerHelper(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineServiceHelper timelineServiceHelper, IUserDatabase userDatabase, RequestStore requestStore)
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineServiceHelper = timelineServiceHelper;
            _userDatabase = userDatabase;
            _requestStore = requestStore;
        }

        public async Task<GetTimelinesResult> GetTimelinesAsync(string timelineKey, bool ownedOnly, string environmentId, string schemaName, bool visibleOnly,
            CancellationToken cancellationToken)
        {
            // All environments are loaded and returned unfiltered, whatever the timeline filters
            // are.
            var environments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Each null argument, or ownedOnly set to false, turns off its filter; ownership is
            // compared against the request's current user.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(a => (timelineKey == null || a.TimelineKey == timelineKey)
                    && (!ownedOnly || a.OwnerId == _requestStore.User.UserId)
                    && (environmentId == null || a.EnvironmentId == environmentId)
                    && (schemaName == null || a.Schema.Type.Name == schemaName))
                .ToArray();

            if (visibleOnly)
            {
                // Visibility is applied after the field filters, so it only narrows the list those
                // filters already produced.
                timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(timelines, environments, cancellationToken).ConfigureAwait(false);
            }

            var ownerIds = timelines.Select(a => a.OwnerId).Distinct().ToArray();
            // No user lookup is made when no timelines remain; the dictionary is keyed by user id.
            var users = ownerIds.Length == 0
                ? new Dictionary<int, ServerUser>()
                : (await _userDatabase.GetUsersAsync(cancellationToken, ownerIds).ConfigureAwait(false)).ToDictionary(a => a.UserId);

            // A timeline of a deleted user is not listed.
            return new GetTimelinesResult(timelines.Where(a => users.ContainsKey(a.OwnerId)).ToArray(), environments, users);
        }

        /// <summary>
        /// A timeline can be republished only by its owner, and only when it has no Source.
        /// </summary>
        public bool CanTimelineBeRepublished(Timeline existingTimeline, int userId) => existingTimeline.OwnerId == userId && existingTimeline.Source == null;
    }
}
