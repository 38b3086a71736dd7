/*
 * Serves one timeline's activities over HTTP GET, either as a full read of a time range or as only
 * the changes past a change position the client supplies. Get loads the timeline, checks read
 * access for its owner and device, and then picks a path by whether updatedAfterTimestamp parses.
 * Both paths load the timeline's entity report and owner user, then build a TimelineResource with
 * lock state, legacy id and the report's subscription position. On the V1 update protocol, the
 * incremental path turns internal entity ids into source ids before returning them; on other
 * protocols it returns the ids as strings. Failures other than this request's cancellation are
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    [Route("api/timelines/{timelineId}/activities")]
    [Authorize]
    public class ActivitiesController : Controller
    {
        /// <summary>
        /// Every dependency comes in through the constructor; the controller holds no state of its
        /// own between requests.
        /// </summary>
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly TimelineLockService _timelineLockService;
        private readonly IUserDatabase _userDatabase;
        private readonly IActivityReader _activityReader;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
        private readonly IUris _uris;
        private readonly RequestStore _requestStore;
        private readonly ErrorHelper _errorHelper;

        public ActivitiesController(
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            IActivityReportDatabase activityReportDatabase,
            TimelineLockService timelineLockService,
            IUserDatabase userDatabase,
            IActivityReader activityReader,
            TimelineServiceHelper timelineServiceHelper,
            LegacyTimelineDatabase legacyTimelineDatabase,
            IUris uris,
            RequestStore requestStore,
            ErrorHelper errorHelper
        )
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _activityReportDatabase = activityReportDatabase;
            _timelineLockService = timelineLockService;
            _userDatabase = userDatabase;
            _activityReader = activityReader;
            _timelineServiceHelper = timelineServiceHelper;
            _legacyTimelineDatabase = legacyTimelineDatabase;
            _uris = uris;
            _requestStore = requestStore;
            _errorHelper = errorHelper;
        }

        /// <summary>
        /// fromTime and toTime are passed on through DateTimeOffset.DateTime, which keeps the clock
        /// time and drops the offset, so both paths work with unspecified-kind DateTime values.
        /// </summary>
        [HttpGet]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<object> Get(
            string timelineId,
            DateTimeOffset fromTime,
            DateTimeOffset toTime,
            string updatedAfterTimestamp,
            CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _legacyTimelineDatabase.GetTimelineAsync(
                    timelineId,
                    cancellationToken);

                // A timeline that exists but has no PublicChangeLog gets the same
                // NotFoundException as a missing one.
                if (timeline == null || timeline.PublicChangeLog == null)
                {
                    throw new NotFoundException("Timeline does not exist: " + timelineId);
                }

                // The environment is optional; a null EnvironmentId skips the lookup, and null is
                // then passed on to the device display name and to the resource.
                var environment = timeline.EnvironmentId == null
                    ? null
                    : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

                // Read access is decided from the timeline owner and the device display name, so
                // the environment must be loaded before this check.
                var hasAccessToTimeline = await _timelineServiceHelper.HasAccessToTimelineAsync(
                    timeline.OwnerId,
                    timeline.GetDeviceDisplayName(environment),
                    TimelineAccessType.Read,
                    cancellationToken);

                if (!hasAccessToTimeline)
                    throw new SecurityException("Not allowed.");

                // A null parse result selects the full read; any other value selects the
                // incremental read, starting from that position.
                var deviceUpdatedAfter = RandomSequence.Parse(updatedAfterTimestamp);

                if (deviceUpdatedAfter == null)
                {
                    return await GetAllActivitiesAsync(timeline, environment, fromTime.DateTime, toTime.DateTime, cancellationToken);
                }

                return await GetUpdatedActivitiesAsync(timeline, environment, fromTime.DateTime, toTime.DateTime, deviceUpdatedAfter, cancellationToken);
            }
            catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
            {
                // The exception filter keeps cancellations caused by this request's token out of
                // the log; other errors are logged with timeline context, and the bare throw
                // passes the original exception on to the caller.
                ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineId, cancellationToken));
                throw;
            }
        }

        /// <summary>
        /// Returns everything in the range. A timeline with no entity report gets an empty
        /// ActivityReaderResult instead of an error, and its subscription position is then null.
        /// </summary>
        private async Task<TimelineResource> GetAllActivitiesAsync(
            Timeline timeline,
            TimelineEnvironment timelineEnvironment,
            DateTime fromTime,
            DateTime toTime,
            CancellationToken cancellationToken)
        {
            var report =
                await _activityReportDatabase
                    .EntityReportDatabase
                    .GetReportAsync(timeline.PublishKey, cancellationToken);

            // The owner lookup uses CancellationToken.None, so aborting the request does not
            // cancel it; Single throws if the lookup returns no user or more than one.
            var user = (await _userDatabase
                .GetUsersAsync(CancellationToken.None, timeline.OwnerId))
                .Single();

            var activityReaderResult = report == null
                ? new ActivityReaderResult()
                : await _activityReader.GetActivitiesAsync(
                    timeline,
                    from: fromTime,
                    to: toTime,
                    includeAggregates: false,
                    cancellationToken: cancellationToken);

            // The ninth argument is null because a full read has no updated-after sequence; the
            // incremental path passes the client's sequence in this place.
            return TimelineResource.Create(
                _uris,
                _requestStore.User.UserId,
                user,
                timeline,
                timelineEnvironment,
                fromTime,
                toTime,
                null,
                report?.SubscriptionPosition,
                _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
                await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
                activityReaderResult);
        }

        /// <summary>
        /// Returns only what changed after updatedAfterChangeId within the range, together with the
        /// ids of deleted activities, folders, group lists and groups.
        /// </summary>
        private async Task<TimelineResource> GetUpdatedActivitiesAsync(
            Timeline timeline,
            TimelineEnvironment timelineEnvironment,
            DateTime fromTime,
            DateTime toTime,
            RandomSequence updatedAfterChangeId,
            CancellationToken cancellationToken)
        {
            var report =
                await _activityReportDatabase
                    .EntityReportDatabase
                    .GetReportAsync(timeline.PublishKey, cancellationToken);

            var user = (await _userDatabase
                .GetUsersAsync(CancellationToken.None, timeline.OwnerId))
                .Single();

            // Nothing can be newer when there is no report, or when the report has not moved past
            // the client's position. For example, with a client sequence of 50 and a report at 50,
            // an empty result comes back; a report at 51 goes on to read updates.
            if (report == null || report.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
            {
                return TimelineResource.Create(
                    _uris,
                    _requestStore.User.UserId,
                    user,
                    timeline,
                    timelineEnvironment,
                    fromTime,
                    toTime,
                    null,
                    report?.SubscriptionPosition,
                    _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
                    await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
                    new ActivityReaderResult());
            }

            var result = await _activityReader.GetUpdatesAsync(
                timeline,
                report,
                fromTime,
                toTime,
                false,
                updatedAfterChangeId,
                cancellationToken
            ).ConfigureAwait(false);

            // A set, so a source id that two deleted activities share is returned once.
            var deletedActivityIds = new HashSet<string>();

            // For V1, the ids needing a lookup are the created or updated activities that lack a
            // SourceId plus every deleted activity; one service call resolves them all.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1)
            {
                var activityIdsForSourceIdSearch = 
                (
                    from a in result.CreatedOrUpdatedActivities.Values
                    where a.SourceId == null
                    select a.ActivityId
                ).Concat(result.DeletedActivityIds).ToArray();

                if (activityIdsForSourceIdSearch.Any())
                {
                    var sourceIds = await _timelineService.GetEntitySourceIdsAsync(
                        timeline.TimelineKey,
                        EntityTypes.Activity,
                        activityIdsForSourceIdSearch,
                        cancellationToken
                    );

                    // Each returned pair either adds a deleted activity's source id to the deleted
                    // set or fills SourceId on the created or updated activity. An id with no
                    // returned pair is left as is: a created activity keeps a null SourceId, and a
                    // deleted one is left out of the response.
                    foreach (var pair in sourceIds)
                    {
                        if (result.DeletedActivityIds.Contains(pair.Key))
                        {
                            deletedActivityIds.Add(pair.Value);
                        }
                        else
                        {
                            result.CreatedOrUpdatedActivities[pair.Key].SourceId = pair.Value;
                        }
                    }
                }
            }
            else
            {
                // On protocols other than V1, the internal deleted ids are returned as their
                // string form.
                deletedActivityIds.AddRange(result.DeletedActivityIds.Select(a => a.ToString()));
            }

            // The created and updated entities are copied into a fresh ActivityReaderResult, which
            // is the shape TimelineResource.Create takes.
            var activityReaderResult = new ActivityReaderResult();
            result.CreatedOrUpdatedActivities.Each(a => activityReaderResult.Activities.Add(a.Key, a.Value));
            result.CreatedOrUpdatedGroups.Each(a => activityReaderResult.Groups.Add(a.Key, a.Value));
            result.CreatedOrUpdatedGroupLists.Each(a => activityReaderResult.GroupLists.Add(a.Key, a.Value));
            result.CreatedOrUpdatedFolders.Each(a => activityReaderResult.Folders.Add(a.Key, a.Value));

            // report cannot be null here, because the early return handles a missing report, so
            // SubscriptionPosition is read directly.
            var timelineResource = TimelineResource.Create(
                _uris,
                _requestStore.User.UserId,
                user,
                timeline,
                timelineEnvironment,
                fromTime,
                toTime,
                updatedAfterChangeId.Sequence,
                report.SubscriptionPosition,
                _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
                await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
                activityReaderResult
            );

            // Deleted ids are set on the resource after it is created, because Create has no
            // argument for them.
            timelineResource.DeletedActivityIds = deletedActivityIds.ToArray();

            // Deleted folders follow the same rule as activities: V1 with deletions returns source
            // ids, and any id the service returns no pair for is dropped. Any other case,
            // including V1 with no deletions, stringifies the ids and gives an empty array when
            // there are none.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && result.DeletedFolderIds.Any())
            {
                var sourceIds = await _timelineService.GetEntitySourceIdsAsync(
                    timeline.TimelineKey,
                    EntityTypes.Folder,
                    result.DeletedFolderIds.ToArray(),
                    cancellationToken);

                timelineResource.DeletedFolderIds = sourceIds.Select(a => a.Value).ToArray();
            }
            else
            {
                timelineResource.DeletedFolderIds = result.DeletedFolderIds.Select(a => a.ToString()).ToArray();
            }

            // Group lists use the same V1 source-id mapping as folders, with
            // EntityTypes.GroupList.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && result.DeletedGroupListIds.Any())
            {
                var sourceIds = await _timelineService.GetEntitySourceIdsAsync(
                    timeline.TimelineKey,
                    EntityTypes.GroupList,
                    result.DeletedGroupListIds.ToArray(),
                    cancellationToken);

                timelineResource.DeletedGroupListIds = sourceIds.Select(a => a.Value).ToArray();
            }
            else
            {
                timelineResource.DeletedGroupListIds = result.DeletedGroupListIds.Select(a => a.ToString()).ToArray();
            }

            // Groups use the same V1 source-id mapping as folders, with EntityTypes.Group; this is
            // the last of the deleted-id lists.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && result.DeletedGroupIds.Any())
            {
                var sourceIds = await _timelineService.GetEntitySourceIdsAsync(
                    timeline.TimelineKey,
                    EntityTypes.Group,
                    result.DeletedGroupIds.ToArray(),
                    cancellationToken);

                timelineResource.DeletedGroupIds = sourceIds.Select(a => a.Value).ToArray();
            }
            else
            {
                timelineResource.DeletedGroupIds = result.DeletedGroupIds.Select(a => a.ToString()).ToArray();
            }

            return timelineResource;
        }
    }
}
