/*
 * Lists timelines and publishes new ones on the version 2 timelines route. GET collects timelines,
 * environments and owners through TimelinesHandlerHelper, and TimelinesResource pulls lock state
 * and legacy ids through callbacks. POST takes the update lock for the body's key and maps the
 * legacy type names to a change-log schema. It then deletes an existing timeline when republishing
 * is allowed and creates an empty master timeline that carries the client's update state. A
 * DBConcurrencyException during creation becomes a 409 duplicate response.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.LegacyTimelines.Data;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    [Route("api/timelines")]
    [AuthorizeAttribute]
    public class TimelinesController : Controller
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineLockService _timelineLockService;
        private readonly IWebRequest _request;
        private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
        private readonly IUris _uris;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;
        private readonly LegacyTimelineDatabase _legacyTimelineDatabase;

        public TimelinesController(ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineLockService timelineLockService,
            IWebRequest request,
            TimelinesHandlerHelper timelinesHandlerHelper,
            LegacyTimelineDatabase legacyTimelineDatabase,
            IUris uris,
            RequestStore requestStore,
            IAuthorizer authorizer)
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineLockService = timelineLockService;
            _request = request;
            _timelinesHandlerHelper = timelinesHandlerHelper;
            _uris = uris;
            _requestStore = requestStore;
            _authorizer = authorizer;
            _legacyTimelineDatabase = legacyTimelineDatabase;
        }

        [HttpGet]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<TimelinesResource> Get(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
        {
            // The resource factory calls back for owners by id from timelines.Users, for lock
            // state per key from the lock service and for legacy ids per key from the database.
            var timelines = await _timelinesHandlerHelper.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, true, cancellationToken);
            var resource = await TimelinesResource.CreateAsync(_uris,
                _requestStore.User.UserId,
                timelines.Timelines,
                timelines.TimelineEnvironments,
                userId => timelines.Users[userId],
                timelineKey => _timelineLockService.IsTimelineLocked(timelineKey),
                (timelineKey, ct) => _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timelineKey, ct),
                cancellationToken);
            return resource;
        }

        [HttpPost]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<IActionResult> Post([FromBody] TimelineResource timelineResource)
        {
            var isAnonymousUser = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

            if (isAnonymousUser)
            {
                return StatusCode(200, "Anonymous user. Modify not allowed.");
            }

            // When UpdateState is absent, both the key and the data start as null.
            var deviceUpdateState = new DeviceUpdateState(timelineResource.UpdateState?.UpdateKey, timelineResource.UpdateState?.UpdateData);

            // The environment is required because it is recorded with the created timeline and
            // with any republish deletion, and deviceAddress is set on it next.
            if (timelineResource.ClientEnvironment == null)
            {
                throw new InvalidOperationException($"{nameof(timelineResource.ClientEnvironment)} can not be null.");
            }

            timelineResource.ClientEnvironment.deviceAddress = _request.ClientAddress;

            // The lock is taken before the try, so the finally disposes only a lock that was
            // actually acquired; a timeout here reaches the caller as an exception.
            var timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineResource.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None);

            Timeline timeline;

            try
            {
                // An unknown pair of TypeName and GenericTypeName yields null and a 422 before
                // anything is deleted or created; the finally still releases the lock.
                var changeLogSchema = LegacyTimelineTypeSchemaMap.GetSchema(timelineResource.TimelineType.TypeName, timelineResource.TimelineType.GenericTypeName);

                if (changeLogSchema == null)
                {
                    return StatusCode(422, "Invalid timeline type or generic type " +
                                           $"('{timelineResource.TimelineType.TypeName}', '{timelineResource.TimelineType.GenericTypeName}'.");
                }

                var existingTimeline = await _timelineService.GetTimelineAsync(timelineResource.TimelineKey, CancellationToken.None);

                // A republish first deletes the timeline under the same key, with the reason
                // 'Republish'. If the existing timeline is kept, creation still runs and a
                // resulting DBConcurrencyException becomes 409.
                if (existingTimeline != null && _timelinesHandlerHelper.CanTimelineBeRepublished(existingTimeline, _requestStore.User.UserId))
                {
                    await _timelineService.DeleteTimelineAsync(
                        timelineResource.TimelineKey,
                        "Republish",
                        SystemEnvironment.CreateFromLegacy(timelineResource.ClientEnvironment),
                        CancellationToken.None);
                }

                // The timeline starts empty, with no changes and an empty source id map, and keeps
                // the request's update state, so a later activity upload is matched against that
                // key.
                var createTimeline = CreateTimeline.MasterWithActivitiesUpdateProtocol(
                    timelineResource.TimelineKey,
                    _requestStore.User.UserId,
                    timelineResource.Name,
                    changeLogSchema,
                    new Change[0],
                    deviceUpdateState,
                    new Dictionary<int, string>(),
                    null,
                    SystemEnvironment.CreateFromLegacy(timelineResource.ClientEnvironment));

                timeline = await _timelineService.CreateTimelineAsync(createTimeline, CancellationToken.None);
            }
            catch (DBConcurrencyException exception)
            {
                // Logs the exception first, then the request environment and user for tracing the
                // duplicate.
                Profiler.Error(exception, "Duplicate timeline error.");
                ApplicationLog.WriteError(exception);
                ApplicationLog.WriteInfo($"Duplicate timeline error: {_requestStore.Environment?.ToJson()},userId: {_requestStore.User.UserId},username: {_requestStore.User.Username}");
                return StatusCode(409, "Timeline with the same key from same user already exist.");
            }
            finally
            {
                // Runs after success, after the 422 return and after the 409 return.
                timelineLock.Dispose();
            }
            
            // Loaded after the lock is released; timeline is assigned at this point because every
            // early exit above returns.
            TimelineEnvironment environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, CancellationToken.None);

            // The new timeline is reported as not updating and with no legacy id.
            return new ObjectResult(TimelineResource.Create(_uris, _requestStore.User.UserId, _requestStore.User, timeline, environment, false, null));
        }
    }
}
