/*
 * Decides which timelines the current request's user may see, read, edit or write. Checks run
 * cheapest first: no user on the request, the user owning the timeline, then a global grant for
 * the operation from the authorizer. Only when all of these fail does the code load every team and
 * collect the members of teams the authorizer grants for that operation, each member matched by
 * owner id and device display name. Environments are looked up to build that device name. Methods
 * either filter arrays, return a bool, or throw NotFoundException or SecurityException.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Teams;
using System.Security;

namespace Oblatix.ManicTime.Server.Timelines
{
    public class TimelineServiceHelper
    {
        /// <summary>
        /// Supplies the current request's user; a null User is treated as unrestricted by every
        /// check below.
        /// </summary>
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TeamDatabase _teamDatabase;

        public TimelineServiceHelper(
            RequestStore requestStore,
            IAuthorizer authorizer,
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TeamDatabase teamDatabase)
        {
            _requestStore = requestStore;
            _authorizer = authorizer;
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _teamDatabase = teamDatabase;
        }

        /// <summary>
        /// Overload for callers that already hold the timelines and environments, which saves the
        /// two loads done by the parameterless overload.
        /// </summary>
        public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(
            Timeline[] timelines,
            TimelineEnvironment[] timelineEnvironments,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync.Timelines"))
            {
                return await GetAuthorizedTimelinesAsync(timelines, timelineEnvironments, Operation.ViewTimelines, cancellationToken);
            }
        }

        public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync"))
            {
                var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
                // All environments are loaded so that device names can be resolved for any
                // timeline in the list without a query per timeline.
                var timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                return await GetTimelinesVisibleToCurrentUserAsync(
                    timelines,
                    timelineEnvironments,
                    cancellationToken);
            }
        }

        public async Task<Timeline[]> GetAuthorizedTimelinesAsync(
            Timeline[] timelines,
            TimelineEnvironment[] timelineEnvironments,
            Operation operation,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.GetAuthorizedTimelinesAsync.Timelines"))
            {
                // Short-circuit order keeps the authorizer call last: an empty array, a request
                // without a user, or a list where every timeline belongs to the current user
                // returns the input unchanged without asking the authorizer.
                var isAuthorized = timelines.Length == 0 ||
                    _requestStore.User is null ||
                    timelines.All(a => a.OwnerId == _requestStore.User.UserId) ||
                    await _authorizer.IsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);

                if (isAuthorized)
                {
                    return timelines;
                }

                // Environment ids must be unique here, since ToDictionary throws on a duplicate
                // key.
                var timelineEnvironmentByDatabaseId = timelineEnvironments.ToDictionary(a => a.Environment.EnvironmentId);

                // Returns null only when the authorizer grants the operation globally; otherwise
                // an array of members from granted teams, possibly empty.
                var otherTeamMembersUserIsAuthorized = await GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken)
                    .ConfigureAwait(false);

                // Example: user 5 asks about timelines owned by 5 and 7. The first is kept by
                // ownership. The second is kept only if some collected member's Includes accepts
                // owner 7 and that timeline's device name.
                return timelines.Where(timeline =>
                {
                    // User is known to be non-null here, because a null user would have set
                    // isAuthorized above.
                    if (timeline.OwnerId == _requestStore.User.UserId)
                    {
                        return true;
                    }

                    // No team grants means only the user's own timelines survive, and device names
                    // are not resolved at all.
                    if (!otherTeamMembersUserIsAuthorized.Any())
                    {
                        return false;
                    }

                    var deviceName = timeline.GetDeviceDisplayName(
                        timeline.EnvironmentId is null ? null : timelineEnvironmentByDatabaseId.GetValueOrDefault(timeline.EnvironmentId));

                    return otherTeamMembersUserIsAuthorized.Any(c => c.Includes(timeline.OwnerId, deviceName));
                }).ToArray();
            }
        }

        public async Task<Timeline> GetTimelineAsync(
            string timelineKey,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.GetTimeline"))
            {
                var timeline = await GetTimelineOrNullAsync(timelineKey, accessType, cancellationToken).ConfigureAwait(false);

                if (timeline is null)
                {
                    // Turns the null result of GetTimelineOrNullAsync into an exception, for
                    // callers that require the timeline to exist.
                    throw new NotFoundException("Timeline does not exist: " + timelineKey);
                }

                return timeline;
            }
        }

        public async Task<Timeline> GetTimelineOrNullAsync(
            string timelineKey,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.GetTimelineOrNull"))
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

                if (timeline is null)
                {
                    // A missing timeline returns null without any access check, so callers cannot
                    // tell a missing timeline from one they have no right to.
                    return null;
                }

                // Throws SecurityException when access is denied, so a found but forbidden
                // timeline never comes back as null.
                await AssertAccessToTimelineAsync(timeline, accessType, cancellationToken).ConfigureAwait(false);
                return timeline;
            }
        }

        public async Task AssertAccessToTimelineAsync(
            Timeline timeline,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            // Loads the timeline's environment only to build its device name for the team-member
            // match.
            var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

            await AssertAccessToTimelineAsync(timeline, timelineEnvironment, accessType, cancellationToken).ConfigureAwait(false);
        }

        public async Task AssertAccessToTimelineAsync(
            Timeline timeline,
            TimelineEnvironment timelineEnvironment,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            var hasAccessToTimeline = await HasAccessToTimelineAsync(
                    timeline,
                    timelineEnvironment,
                    accessType,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!hasAccessToTimeline)
            {
                // Denial is an exception rather than a bool, for callers that must stop the
                // request outright.
                throw new SecurityException("Not allowed.");
            }
        }

        public async Task<bool> HasAccessToTimelineAsync(
            Timeline timeline,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

            return await HasAccessToTimelineAsync(
                    timeline.OwnerId,
                    timeline.GetDeviceDisplayName(timelineEnvironment),
                    accessType,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        public Task<bool> HasAccessToTimelineAsync(
            Timeline timeline,
            TimelineEnvironment timelineEnvironment,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            return HasAccessToTimelineAsync(
                timeline.OwnerId,
                timeline.GetDeviceDisplayName(timelineEnvironment),
                accessType,
                cancellationToken);
        }

        public async Task<bool> HasAccessToTimelineAsync(
            int ownerId,
            string deviceName,
            TimelineAccessType accessType,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.HasAccessToTimeline"))
            {
                // Read checks the ViewTimelines operation and EditContent checks EditContent, both
                // of which also honour team grants. Write and WriteNoLock share the stricter edit
                // check. Any other access type returns false.
                switch (accessType)
                {
                    case TimelineAccessType.Read:
                        return await IsAuthorizedForTimelineAsync(
                                Operation.ViewTimelines,
                                ownerId,
                                deviceName,
                                cancellationToken)
                            .ConfigureAwait(false);

                    case TimelineAccessType.EditContent:
                        return await IsAuthorizedForTimelineAsync(
                                Operation.EditContent,
                                ownerId,
                                deviceName,
                                cancellationToken)
                            .ConfigureAwait(false);

                    case TimelineAccessType.Write:
                    case TimelineAccessType.WriteNoLock:
                        // Write access ignores the device name and team membership; only the
                        // user's absence, ownership, or a global EditTimelines grant allows it.
                        return await HasWriteAccessToTimelineAsync(ownerId, cancellationToken).ConfigureAwait(false);
                }

                return false;
            }
        }

        public async Task<bool> IsAuthorizedForTimelineAsync(Operation operation, int ownerId, string deviceName, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.IsAuthorizedForTimelineAsync"))
            {
                // The team members are fetched before IsAuthorizedAsync runs, so the authorizer is
                // asked about the same operation twice on this path.
                return await IsAuthorizedAsync(
                    _requestStore.User,
                    operation,
                    await GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false),
                    ownerId,
                    deviceName,
                    cancellationToken
                ).ConfigureAwait(false);
            }
        }

        public async Task<bool> HasWriteAccessToTimelineAsync(int ownerId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.HasWriteAccessToTimeline")) 
            {
                return await CanEditAsync(_requestStore.User, ownerId, cancellationToken);
            }
        }

        public async Task<int[]> GetOtherUserIdsCurrentUserIsAuthorizedAsync(
            Operation operation,
            CancellationToken cancellationToken)
        {
            var teamMembers = await GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken)
                .ConfigureAwait(false);

            // A null result, meaning a global grant, passes through as null, so null here stands
            // for every user rather than none. Members with a device name are dropped, so only
            // entries without one contribute a user id; Distinct removes users found in several
            // teams.
            return teamMembers?
                .Where(a => string.IsNullOrEmpty(a.DeviceName))
                .Select(a => a.UserId)
                .Distinct()
                .ToArray();
        }

        private async Task<bool> CanEditAsync(ServerUser user, int ownerId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.CanEdit"))
            {
                // Evaluated left to right so the authorizer is only awaited when the user is
                // present and not the owner.
                return user is null ||
                    user.UserId == ownerId ||
                    await _authorizer.IsAuthorizedAsync(Operation.EditTimelines, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<bool> IsAuthorizedAsync(
            ServerUser user,
            Operation operation,
            IEnumerable<TeamMember> otherTeamMembersCurrentUserIsAuthorized,
            int ownerId,
            string deviceName,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.CanView"))
            {
                // The team-member check comes last. When the authorizer grants the operation, that
                // list is null but never read, because the preceding true stops evaluation.
                return user is null ||
                    user.UserId == ownerId ||
                    await _authorizer.IsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false) ||
                    otherTeamMembersCurrentUserIsAuthorized.Any(a => a.Includes(ownerId, deviceName));
            }
        }

        private async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(
            Operation operation,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineServiceHelper.GetOtherTeamMembersCurrentUserIsAuthorizedAsync"))
            {
                // A global grant returns null, meaning no filtering by team is needed.
                if (await _authorizer.IsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                // A hash set keeps the per-team Contains test constant-time while scanning all
                // teams.
                var authorizedTeamIds = (await _authorizer.GetAuthorizedTeamIdsAsync(operation, cancellationToken).ConfigureAwait(false)).ToHashSet();
                if (authorizedTeamIds.Count == 0)
                {
                    // Returning early avoids loading every team when none are granted.
                    return Array.Empty<TeamMember>();
                }

                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                // Members of several granted teams appear once, provided TeamMember equality
                // treats them as equal for Distinct.
                return teams
                    .Where(a => authorizedTeamIds.Contains(a.TeamId))
                    .SelectMany(a => a.Members)
                    .Distinct()
                    .ToArray();
            }
        }
    }
}
