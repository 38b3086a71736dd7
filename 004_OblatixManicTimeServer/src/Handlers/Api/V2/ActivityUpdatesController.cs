/*
 * Serves the legacy activity-update protocol for one timeline. GET reports the timeline's current
 * update state and whether it is locked. POST applies a batch of device activities. GET looks the
 * timeline up through the legacy database, loads its environment to get a device display name and
 * checks read access. POST takes the timeline's update lock, checks that the caller owns the
 * timeline and that the client's current update key matches the stored one, converts the batch
 * into changes and stores them with the new key. Each accepted POST replaces the key, so a resent
 * request gets 409.
 */
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Dynamic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    /// <summary>
    /// The route timelineId is the legacy id used by GET; POST selects the timeline by the
    /// TimelineKey in the body.
    /// </summary>
    [Route("api/timelines/{timelineId}/activityUpdates")]
    [AuthorizeAttribute]
    public class ActivityUpdatesController : Controller
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineLockService _timelineLockService;
        private readonly LegacyTimelineChangeGenerator _changeGenerator;
        private readonly IWebRequest _request;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;
        private readonly ErrorHelper _errorHelper;

        public ActivityUpdatesController(ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineLockService timelineLockService,
            LegacyTimelineChangeGenerator changeGenerator,
            IWebRequest request,
            TimelineServiceHelper timelineServiceHelper,
            LegacyTimelineDatabase legacyTimelineDatabase,
            RequestStore requestStore,
            IAuthorizer authorizer,
            ErrorHelper errorHelper)
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineLockService = timelineLockService;
            _changeGenerator = changeGenerator;
            _request = request;
            _timelineServiceHelper = timelineServiceHelper;
            _legacyTimelineDatabase = legacyTimelineDatabase;
            _requestStore = requestStore;
            _authorizer = authorizer;
            _errorHelper = errorHelper;
        }

        [HttpGet]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<object> Get(string timelineId, CancellationToken cancellationToken)
        {
            // Errors are logged with timeline context and rethrown, except a cancellation caused
            // by this request's own token, which passes through unlogged.
            try
            {
                var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);

                if (timeline == null)
                {
                    throw new NotFoundException($"Timeline does not exist: {timelineId}");
                }

                // A timeline without an environment id passes a null environment to
                // GetDeviceDisplayName.
                var environment = timeline.EnvironmentId == null
                    ? null
                    : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

                // Read access depends on the owner and the device display name, so the environment
                // has to be loaded first.
                var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId,
                    timeline.GetDeviceDisplayName(environment),
                    TimelineAccessType.Read,
                    cancellationToken);

                if (!hasAccess)
                {
                    throw new SecurityException("Not allowed.");
                }

                // The lock is only read here, not taken.
                var timelineLocked = _timelineLockService.IsTimelineLocked(timeline.TimelineKey);
                // The legacy id is looked up by the publish key, not by the route timelineId.
                var legacyTimelineId = await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken);
                return UpdateStateResource.Create(timeline, timelineLocked, legacyTimelineId);
            }
            catch (Exception exception) when (!exception.IsCancelledBy(cancellationToken))
            {
                ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(exception, timelineId, cancellationToken));
                throw;
            }
        }

        [HttpPost]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<IActionResult> Post(string timelineId, [FromBody] ActivityUpdatesResource activityUpdates)
        {
            try
            {
                // A true result for ModifyNotAllowed marks the caller as anonymous: the request
                // ends with 200 and a message, and nothing is stored.
                var isAnonymousUser = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

                if (isAnonymousUser)
                {
                    return StatusCode(200, "Anonymous user. Modify not allowed.");
                }

                // The route timelineId is used after this point only in log messages.
                var timelineKey = activityUpdates.TimelineKey;

                IDisposable timelineLock;

                try
                {
                    // Waits up to 3 seconds for the per-key update lock. The handle is disposed in
                    // the finally below.
                    timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(3), CancellationToken.None);
                }
                catch (AggregateException aggregateException) when (aggregateException.InnerException is TimeoutException)
                {
                    // A lock timeout can arrive wrapped in AggregateException or bare; both cases
                    // write the same log line and return 409.
                    ApplicationLog.WriteError("Timeline update lock timeout for timeline '" + timelineId + "'.");
                    return StatusCode(409, "Activities for timeline are already being processed.");
                }
                catch (TimeoutException)
                {
                    ApplicationLog.WriteError("Timeline update lock timeout for timeline '" + timelineId + "'.");
                    return StatusCode(409, "Activities for timeline are already being processed.");
                }

                try
                {
                    var timeline = await _timelineService.GetTimelineAsync(timelineKey, CancellationToken.None);

                    // A mismatch throws SecurityException; the finally releases the lock, and the
                    // outer catch then logs and rethrows.
                    if (timeline.OwnerId != _requestStore.User.UserId)
                    {
                        throw new SecurityException("User is not timeline owner.");
                    }

                    // Example: stored key 'A', request CurrentUpdateKey 'A', NewUpdateKey 'B'. The
                    // batch is applied and 'B' is stored. A resend of that request still carries
                    // 'A', no longer matches 'B', and gets 409 without changes.
                    if (timeline.DeviceUpdateState.UpdateKey != activityUpdates.CurrentUpdateKey)
                    {
                        // Server already processed activity update. Probably retransmitted request.
                        ApplicationLog.WriteInfo("Invalid activity update key for timeline {0}. Expected '{1}', but was '{2}'.",
                            timelineKey,
                            timeline.DeviceUpdateState.UpdateKey,
                            activityUpdates.CurrentUpdateKey);

                        return StatusCode(409, "Invalid activity update key.");
                    }

                    // Yields the change-log changes plus a map of incoming source ids, both passed
                    // to the store call below.
                    var changes = await _changeGenerator.CreateChangesAsync(timeline, activityUpdates, CancellationToken.None);

                    // The new key is saved together with the changes, which is what advances the
                    // key checked above.
                    var deviceUpdateState = new DeviceUpdateState(activityUpdates.NewUpdateKey, activityUpdates.UpdateData);

                    // ClientEnvironment is dynamic; an ExpandoObject is created when it is absent,
                    // so the deviceAddress assignment has an object to set.
                    if (activityUpdates.ClientEnvironment == null)
                    {
                        activityUpdates.ClientEnvironment = new ExpandoObject();
                    }

                    // The address seen by the server overwrites any deviceAddress the client sent.
                    activityUpdates.ClientEnvironment.deviceAddress = _request.ClientAddress;

                    // The returned timeline replaces the local one, so the response carries the
                    // newly stored update key.
                    timeline = await _timelineService.AddLegacyTimelineChangesAsync(timeline,
                        changes.Changes,
                        null,
                        deviceUpdateState,
                        incomingSourceIdMap: changes.SourceIdMap,
                        updateEnvironment: SystemEnvironment.CreateFromLegacy(activityUpdates.ClientEnvironment),
                        cancellationToken: CancellationToken.None);

                    var legacyTimelineId = await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, CancellationToken.None);

                    // Passes false for the locked state, since the only lock held is this
                    // request's own and it is released just below.
                    return new ObjectResult(UpdateStateResource.Create(timeline, false, legacyTimelineId));
                }
                finally
                {
                    // Runs on every path after the lock is taken, including the key-mismatch 409
                    // and any exception.
                    timelineLock.Dispose();
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(exception, timelineId, CancellationToken.None));
                throw;
            }
        }
    }
}
