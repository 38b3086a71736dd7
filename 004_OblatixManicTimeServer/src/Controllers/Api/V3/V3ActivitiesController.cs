/*
 * Serves the activities of one timeline and lets clients create, update and delete tag activities
 * on server tag timelines. Get picks one of three read paths: the most recently created
 * activities, every activity in a time window, or only the changes after a client-supplied change
 * id. Each read path loads the activity report, the owner and the access flags, then wraps the
 * entities in a V3TimelineResource. Writes first call LockTimelineForEditContentAsync, which holds
 * a timeline lock and checks the timeline kind, edit access and an optional expected change id.
 * The EditTimelineContentLock it returns must be disposed to release that lock, and
 * CreateEditTagResult builds the reply from the updated timeline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3
{
    /// <summary>
    /// Every action needs an authenticated user, and timelineKey is bound from this route prefix in
    /// each action.
    /// </summary>
    [Route("api/timelines/{timelineKey}/activities")]
    [Authorize]
    public class V3ActivitiesController : Controller
    {
        #region Fields

        private readonly ErrorHelper _errorHelper;
        private readonly IUserDatabase _userDatabase;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly IUris _uris;
        private readonly IActivityReader _activityReader;
        private readonly Host.RequestStore _requestStore;
        private readonly TimelineHandlerHelper _timelineHandlerHelper;
        private readonly TagService _tagService;
        private readonly TimelineLockService _timelineLockService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        /// <summary>
        /// Caps both the lastCreated count and the allowed gap between the timeline's last change
        /// id and the client's updatedAfter id.
        /// </summary>
        private const int MaxChanges = 1000;

        #endregion Fields
        #region Constructors

        public V3ActivitiesController(ErrorHelper errorHelper, IUserDatabase userDatabase,
            IActivityReportDatabase activityReportDatabase, IUris uris,
            IActivityReader activityReader, Host.RequestStore requestStore,
            TimelineHandlerHelper timelineHandlerHelper, TagService tagService, TimelineLockService timelineLockService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper, ServerTagTimelineService serverTagTimelineService
            )
        {
            _errorHelper = errorHelper;
            _userDatabase = userDatabase;
            _activityReportDatabase = activityReportDatabase;
            _uris = uris;
            _activityReader = activityReader;
            _requestStore = requestStore;
            _timelineHandlerHelper = timelineHandlerHelper;
            _tagService = tagService;
            _timelineLockService = timelineLockService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineServiceHelper = timelineServiceHelper;
            _serverTagTimelineService = serverTagTimelineService;
        }

        #endregion Constructors
        #region Methods

        /// <summary>
        /// Clamps the requested count into 1..MaxChanges, so 0 or -5 becomes 1, 20 stays 20 and
        /// 5000 becomes 1000. The response carries no time window and no subscription position.
        /// </summary>
        private async Task<V3TimelineResource> GetLastCreatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, int lastCreated, System.Threading.CancellationToken cancellationToken)
        {
            //Report can have at most 1000 activities.
            int limit = Math.Max(1, Math.Min(lastCreated, MaxChanges));

            // A missing report for the publish key means there is nothing to read, so an empty
            // reader result is used instead of querying the reader.
            Report report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
            // Single throws unless the owner lookup yields exactly one user. This lookup does not
            // use the request's cancellation token.
            ServerUser user = (await _userDatabase.GetUsersAsync(System.Threading.CancellationToken.None, timeline.OwnerId)).Single();

            ActivityReaderResult activities = report == null
                ? new ActivityReaderResult()
                : await _activityReader.GetLastCreatedActivitiesAsync(timeline, limit, cancellationToken);
            V3EntityResource[] resources = GetResources(activities);

            // The timeline is fetched again only to read IsUpdating for the update state in the
            // response.
            GetTimelineResult timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, false, System.Threading.CancellationToken.None);
            bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
            // Whether EditContent access holds decides the canAddActivity flag in the response,
            // independently of the read access already checked.
            bool canAddActivity = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

            return V3TimelineResource.Create(_uris, _requestStore.User.UserId, user, timeline, timelineEnvironment,
                TimelineUpdateState.Get(timelineResult.IsUpdating), V3TimelinePropertyResource.CreateDefault, resources,
                null, null, null, isServerTagTimeline, canAddActivity);
        }

        /// <summary>
        /// Returns a full snapshot of the window. It also returns the report's
        /// SubscriptionPosition, or null when no report exists, so the response shows how far the
        /// report had got.
        /// </summary>
        private async Task<V3TimelineResource> GetAllActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment,
            DateTime fromTime, DateTime toTime, System.Threading.CancellationToken cancellationToken)
        {
            Report report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
            ServerUser user = (await _userDatabase.GetUsersAsync(System.Threading.CancellationToken.None, timeline.OwnerId)).Single();

            ActivityReaderResult activities = report == null
                ? new ActivityReaderResult()
                : await _activityReader.GetActivitiesAsync(timeline, fromTime, toTime, false, cancellationToken);
            V3EntityResource[] resources = GetResources(activities);

            GetTimelineResult timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, false, System.Threading.CancellationToken.None);
            bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
            bool canAddActivity = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

            return V3TimelineResource.Create(_uris,
                _requestStore.User.UserId,
                user, timeline, timelineEnvironment,
                TimelineUpdateState.Get(timelineResult.IsUpdating),
                V3TimelinePropertyResource.CreateDefault,
                resources,
                fromTime, toTime,
                report?.SubscriptionPosition, isServerTagTimeline, canAddActivity);
        }

        /// <summary>
        /// Returns only the entities changed after updatedAfterChangeId. The position it returns is
        /// what the next delta request would be measured against.
        /// </summary>
        private async Task<V3TimelineResource> GetUpdatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime,
            DateTime toTime, RandomSequence updatedAfterChangeId, System.Threading.CancellationToken cancellationToken)
        {
            Report report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
            ServerUser user = (await _userDatabase.GetUsersAsync(System.Threading.CancellationToken.None, timeline.OwnerId)).Single();
            GetTimelineResult timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, false, System.Threading.CancellationToken.None);
            bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
            bool canAddActivity = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

            // Nothing new exists if there is no report, or if the report's position is not past
            // the client's. Example: report sequence 40 and client sequence 40 gives null entities
            // and echoes the client's id back unchanged.
            if (report == null || report.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
            {
                return V3TimelineResource.Create(_uris, _requestStore.User.UserId, user, timeline,
                    timelineEnvironment,
                    TimelineUpdateState.Get(timelineResult.IsUpdating),
                    V3TimelinePropertyResource.CreateDefault, null, fromTime, toTime, updatedAfterChangeId, isServerTagTimeline, canAddActivity);
            }

            // Only reached when the report is strictly ahead of the client, so this delta has at
            // least one position to cover.
            ActivityUpdateResult updates = await _activityReader.GetUpdatesAsync(timeline, report, fromTime,
                toTime, false, updatedAfterChangeId, cancellationToken);

            // Created or updated activities, groups, group lists and folders come first, then
            // deletions of activities, folders, group lists and groups, in that order.
            var entityResources = new List<V3EntityResource>();

            updates.CreatedOrUpdatedActivities.Each(o => entityResources.Add(V3EntityResource.CreateReportActivityEntityResource(o.Value)));
            updates.CreatedOrUpdatedGroups.Each(o => entityResources.Add(V3EntityResource.CreateReportGroupEntityResource(o.Value)));
            updates.CreatedOrUpdatedGroupLists.Each(o => entityResources.Add(V3EntityResource.CreateReportGroupListEntityResource(o.Value)));
            updates.CreatedOrUpdatedFolders.Each(o => entityResources.Add(V3EntityResource.CreateReportFolderEntityResource(o.Value)));
            updates.DeletedActivityIds.Each(o => entityResources.Add(V3EntityResource.CreateDeletedReportActivityEntityResource(o)));
            updates.DeletedFolderIds.Each(o => entityResources.Add(V3EntityResource.CreateDeletedFolderEntityResource(o)));
            updates.DeletedGroupListIds.Each(o => entityResources.Add(V3EntityResource.CreateDeletedReportGroupListEntityResource(o)));
            updates.DeletedGroupIds.Each(o => entityResources.Add(V3EntityResource.CreateDeletedReportGroupEntityResource(o)));

            // The report's current position becomes the new position, replacing the client's older
            // id.
            return V3TimelineResource.Create(_uris, _requestStore.User.UserId,
                user, timeline, timelineEnvironment,
                TimelineUpdateState.Get(timelineResult.IsUpdating), V3TimelinePropertyResource.CreateDefault,
                entityResources.ToArray(), fromTime, toTime, report.SubscriptionPosition, isServerTagTimeline, canAddActivity);
        }

        /// <summary>
        /// Flattens the reader's dictionaries into one array by taking only their values. The order
        /// is activities, group lists, groups, then folders.
        /// </summary>
        private static V3EntityResource[] GetResources(ActivityReaderResult activities)
        {
            var entityResources = new List<V3EntityResource>();

            entityResources.AddRange(activities.Activities.Select(d => V3EntityResource.CreateReportActivityEntityResource(d.Value)));
            entityResources.AddRange(activities.GroupLists.Select(f => V3EntityResource.CreateReportGroupListEntityResource(f.Value)));
            entityResources.AddRange(activities.Groups.Select(g => V3EntityResource.CreateReportGroupEntityResource(g.Value)));
            entityResources.AddRange(activities.Folders.Select(i => V3EntityResource.CreateReportFolderEntityResource(i.Value)));

            return entityResources.ToArray();
        }

        /// <summary>
        /// Read paths are chosen by priority. lastCreated wins and ignores the times and
        /// updatedAfterTimestamp. Otherwise both times are required, and a missing change id
        /// selects the full window.
        /// </summary>
        [HttpGet]
        [ApiVersion(MajorVersions.Version3)]
        public async Task<object> Get(string timelineKey, DateTimeOffset? fromTime, DateTimeOffset? toTime,
            string updatedAfterTimestamp, int? lastCreated, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timelineKey,
                    TimelineAccessType.Read,
                    false,
                    cancellationToken);

                // A null result here later selects the full-window read instead of the delta read.
                var updatedAfterChangeId = RandomSequence.Parse(updatedAfterTimestamp);

                if (lastCreated.HasValue)
                {
                    return await GetLastCreatedActivitiesAsync(timelineResult.Timeline, timelineResult.TimelineEnvironment, lastCreated.Value, cancellationToken);
                }

                if (fromTime == null)
                {
                    return StatusCode(400, "Missing fromTime.");
                }

                if (toTime == null)
                {
                    return StatusCode(400, "Missing toTime.");
                }

                if (updatedAfterChangeId == null)
                {
                    // DateTimeOffset.DateTime keeps the clock time as given and drops the offset.
                    return await GetAllActivitiesAsync(timelineResult.Timeline, timelineResult.TimelineEnvironment, fromTime.Value.DateTime,
                        toTime.Value.DateTime, cancellationToken);
                }

                // Example: last change sequence 1500 and client sequence 400 gives a gap of 1100,
                // above 1000, so 403. A client sequence of 600 gives a gap of 900, so the delta is
                // served.
                if (timelineResult.Timeline.GetLastChangeId().Sequence - updatedAfterChangeId.Sequence > MaxChanges)
                {
                    return StatusCode(403, "Too many changes on server.");
                }

                return await GetUpdatedActivitiesAsync(timelineResult.Timeline, timelineResult.TimelineEnvironment, fromTime.Value.DateTime,
                    toTime.Value.DateTime, updatedAfterChangeId, cancellationToken);
            }
            catch (Exception x) when
            (!x.IsCancelledBy(cancellationToken))
            {
                // Failures are logged with timeline context and then rethrown unchanged.
                // Exceptions caused by the request's own cancellation skip this catch and are not
                // logged.
                ApplicationLog.WriteError(
                    await _errorHelper.CreateTimelineErrorMessageAsync(x, timelineKey, cancellationToken));

                throw;
            }
        }

        /// <summary>
        /// A null activity id makes SaveActivityAsync create a new tag activity rather than update
        /// one.
        /// </summary>
        [HttpPost]
        [ApiVersion(MajorVersions.Version3)]
        public Task<V3TimelineResource> CreateTag([FromBody]V3TagActivitySaveResource save, string timelineKey, System.Threading.CancellationToken cancellationToken)
        {
            return SaveActivityAsync(timelineKey, null, save, cancellationToken);
        }

        /// <summary>
        /// The route's activityId selects the existing activity to replace. SaveActivityAsync
        /// returns 404 if it is not found.
        /// </summary>
        [HttpPut]
        [Route("{activityId}")]
        [ApiVersion(MajorVersions.Version3)]
        public Task<V3TimelineResource> UpdateTag([FromBody]V3TagActivitySaveResource save, string timelineKey, int activityId, System.Threading.CancellationToken cancellationToken)
        {
            return SaveActivityAsync(timelineKey, activityId, save, cancellationToken);
        }

        /// <summary>
        /// The body is optional and read by hand. An empty body means no expected change id, so no
        /// concurrency check takes place.
        /// </summary>
        [HttpDelete]
        [Route("{activityId}")]
        [ApiVersion(MajorVersions.Version3)]
        public async Task<object> DeleteTag(string timelineKey, int activityId, System.Threading.CancellationToken cancellationToken)
        {
            if (activityId <= 0)
            {
                throw new ValidationException("Invalid activity id.");
            }

            V3TagActivitySaveResource payload;

            using (var reader = new StreamReader(Request.Body))
            {
                var raw = await reader.ReadToEndAsync();
                if (raw.Length == 0)
                {
                    payload = null;
                }
                else if (Request.ContentType.IsAnyOf(StringComparer.OrdinalIgnoreCase, "application/json", "application/vnd.manictime.v3+json"))
                {
                    payload = JsonConvert.DeserializeObject<V3TagActivitySaveResource>(raw);
                }
                else
                {
                    return StatusCode(415, "Unsupported media type.");
                }
            }

            // The lock is held until the response has been built, then released by the using
            // block.
            using (var timelineLock = await LockTimelineForEditContentAsync(timelineKey, payload?.ExpectedLastChangeId))
            {
                // The delete runs with no cancellation token, so a client disconnect does not
                // interrupt it once the lock is held.
                var result = await _tagService.DeleteTagActivityAsync(timelineLock.Timeline, timelineLock.Report, activityId, timelineLock.CreatedBy, System.Threading.CancellationToken.None);
                // A delete that adds no changes found nothing to remove, and that is reported as
                // 404.
                if (!result.AddedChanges.Any())
                {
                    throw new NotFoundException("Activity not found");
                }

                return await CreateEditTagResult(result.UpdatedTimeline, timelineLock.TimelineEnvironment, null, cancellationToken);
            }
        }

        /// <summary>
        /// Validation runs before the lock is taken, so bad input never waits on or holds the
        /// timeline lock.
        /// </summary>
        private async Task<V3TimelineResource> SaveActivityAsync(string timelineKey, int? activityId, V3TagActivitySaveResource save, System.Threading.CancellationToken cancellationToken)
        {
            if (activityId != null && activityId <= 0)
            {
                throw new ValidationException("Invalid activity ID.");
            }

            if (save?.Values == null)
            {
                throw new ValidationException("Missing values.");
            }

            if (!TagUtil.IsValidTagCombinationStrict(save.Values?.Name))
            {
                throw new ValidationException("Invalid tag.");
            }

            // Duration is in seconds and must be positive. Example: Start 10:00 with Duration 90
            // gives the interval 10:00 to 10:01:30, while a missing or zero Duration is rejected.
            if (save.Values.TimeInterval?.Start == null || (save.Values.TimeInterval?.Duration??0) <= 0)
            {
                throw new ValidationException("Invalid time interval.");
            }

            using (var timelineLock = await LockTimelineForEditContentAsync(timelineKey, save.ExpectedLastChangeId))
            {
                // An update loads only the targeted activity. A create passes an empty reader
                // result.
                ActivityReaderResult activities = activityId == null
                    ? new ActivityReaderResult()
                    : await _activityReader.GetActivitiesAsync(timelineLock.Timeline, new[] { activityId.Value }, System.Threading.CancellationToken.None);

                // A 404 here covers an activity id that this timeline does not contain.
                if (activityId != null && !activities.Activities.Any())
                {
                    throw new NotFoundException("Activity not found.");
                }

                // The save runs with no cancellation token, like the delete, so a client
                // disconnect does not stop it midway.
                SaveTagActivityResult saveResult = await _tagService.SaveTagActivityAsync(timelineLock.Timeline, timelineLock.Report, activities,
                    activityId,
                    save.Values.Name,
                    save.Values.Notes,
                    new[]
                    {
                        ActivityTimeInterval.CreateValidOrNull(save.Values.TimeInterval.Start.Value,
                            save.Values.TimeInterval.Start.Value.AddSeconds(save.Values.TimeInterval.Duration))
                    },
                    timelineLock.CreatedBy, System.Threading.CancellationToken.None);

                // The response lists only the activities the save returned, not the whole
                // timeline.
                return await CreateEditTagResult(saveResult.UpdatedTimeline,
                    timelineLock.TimelineEnvironment, saveResult.ActivitiesAfterUpdate, cancellationToken);
            }
        }

        /// <summary>
        /// Takes the lock with a 10-second wait, then checks the timeline kind, EditContent access
        /// and the optional expected change id. On success, ownership of the lock passes to the
        /// returned EditTimelineContentLock.
        /// </summary>
        private async Task<EditTimelineContentLock> LockTimelineForEditContentAsync(string timelineKey, string expectedLastChangeId)
        {
            SingleTimelineLock timelineLock;
            try
            {
                timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, System.TimeSpan.FromSeconds(10), System.Threading.CancellationToken.None);
            }
            catch (TimelineNotFoundException x)
            {
                // Timeline lookup failure is surfaced as NotFoundException, keeping the original
                // as inner exception.
                throw new NotFoundException("Timeline not found.", x);
            }

            try
            {
                #region Load required resources

                // Only server tag timelines accept edits through this controller, and any other
                // kind fails validation.
                if (!_serverTagTimelineService.IsServerTagTimeline(timelineLock.Timeline))
                {
                    throw new OperationValidationException("Timeline is not server tag timeline.");
                }

                var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timelineLock.Timeline.EnvironmentId, System.Threading.CancellationToken.None);

                await _timelineServiceHelper.AssertAccessToTimelineAsync(timelineLock.Timeline, timelineEnvironment, TimelineAccessType.EditContent, System.Threading.CancellationToken.None);

                #endregion

                if (expectedLastChangeId != null)
                {
                    // Formatted ids are compared as strings. If the timeline has no last change
                    // id, Format yields null, so any supplied expected id mismatches.
                    if (expectedLastChangeId != timelineLock.Timeline.GetLastChangeId()?.Format())
                    {
                        throw new ConcurrencyException("Expected changeId different than timeline last changeId.");
                    }
                }

                // This reads the report through _activityReportDatabase directly, while the read
                // paths go through EntityReportDatabase.
                Report report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, System.Threading.CancellationToken.None);
                // CreatedBy stays null when the requester owns the timeline. Otherwise it records
                // the requester's username.
                string createdByUsername = timelineLock.Timeline.OwnerId == _requestStore.User.UserId ? null : _requestStore.User.Username;
                return new EditTimelineContentLock(timelineLock, timelineEnvironment, report,
                    createdByUsername);
            }
            catch
            {
                // Any failure after locking releases the lock before rethrowing, so a rejected
                // edit does not keep the timeline locked.
                timelineLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Bundles the held lock with the data loaded while checking it. Its values are fixed at
        /// lock time, and Dispose only releases the underlying lock.
        /// </summary>
        private class EditTimelineContentLock : IDisposable
        {
            private readonly SingleTimelineLock _lock;

            public EditTimelineContentLock(SingleTimelineLock @lock, TimelineEnvironment timelineEnvironment,
                Report report, string createdBy)
            {
                _lock = @lock;
                Timeline = @lock.Timeline;
                TimelineEnvironment = timelineEnvironment;
                Report = report;
                CreatedBy = createdBy;
            }

            public Timeline Timeline { get; }
            public TimelineEnvironment TimelineEnvironment { get; }

            public Report Report { get; }

            public string CreatedBy { get; }

            public void Dispose()
            {
                _lock.Dispose();
            }
        }

        /// <summary>
        /// The update state is fixed to not updating, and both the server-tag and can-add flags are
        /// set to true. Callers reach this only after LockTimelineForEditContentAsync has checked
        /// both the timeline kind and edit access.
        /// </summary>
        private async Task<V3TimelineResource> CreateEditTagResult(Timeline timelineAfterUpdate, TimelineEnvironment timelineEnvironment, ActivityReaderResult activitiesAfterUpdate, System.Threading.CancellationToken cancellationToken)
        {
            ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, timelineAfterUpdate.OwnerId)).Single();
            // A null activity list, as from DeleteTag, yields an empty entity array. The position
            // returned is the timeline's last change id after the edit.
            return V3TimelineResource.Create(_uris, _requestStore.User.UserId, user, timelineAfterUpdate, timelineEnvironment,
                TimelineUpdateState.Get(false), V3TimelinePropertyResource.CreateDefault,
                GetResources(activitiesAfterUpdate ?? new ActivityReaderResult()), null, null,
                timelineAfterUpdate.GetLastChangeId(), true, true);
        }

        #endregion Methods
    }
}
