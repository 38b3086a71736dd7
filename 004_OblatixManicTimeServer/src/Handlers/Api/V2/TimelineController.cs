/*
 * Handles one timeline addressed by its legacy id. GET returns a TimelineResource, DELETE removes
 * the timeline, and PATCH changes the device display name stored on its environment. GET and
 * DELETE leave the lookup result to TimelineHandlerHelper, while PATCH checks write access itself
 * from the owner and the device display name. Each action first resolves the route id through
 * LegacyTimelineDatabase, and GET looks the legacy id up again from the publish key for the
 * response.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Handlers.Api.V2
{
    [Route("api/timelines/{timelineId}")]
    [AuthorizeAttribute]
    public class TimelineController : Controller
    {
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly TimelineHandlerHelper _timelineHandlerHelper;
        private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
        private readonly IUris _uris;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;
        private readonly ErrorHelper _errorHelper;

        public TimelineController(TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineServiceHelper timelineServiceHelper,
            TimelineHandlerHelper timelineHandlerHelper,
            LegacyTimelineDatabase legacyTimelineDatabase,
            IUris uris,
            RequestStore requestStore,
            IAuthorizer authorizer,
            ErrorHelper errorHelper)
        {
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineHandlerHelper = timelineHandlerHelper;
            _legacyTimelineDatabase = legacyTimelineDatabase;
            _uris = uris;
            _requestStore = requestStore;
            _authorizer = authorizer;
            _errorHelper = errorHelper;
        }

        [HttpGet]
        [ApiVersion(MajorVersions.Version2)]
        public async Task<object> Get(string timelineId, CancellationToken cancellationToken)
        {
            var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);
            // The lookup result is passed without a null check; the helper returns the owner,
            // environment and updating flag that the resource is built from.
            var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, true, cancellationToken);
            var legacyTimelineId = await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timelineResult.Timeline.PublishKey, cancellationToken);
            var resource = TimelineResource.Create(_uris,
                _requestStore.User.UserId,
                timelineResult.Owner,
                timelineResult.Timeline,
                timelineResult.TimelineEnvironment,
                timelineResult.IsUpdating,
                legacyTimelineId);
            return resource;
        }

        [HttpDelete]
        [ApiVersion(MajorVersions.Version2)]
        public async Task Delete(string timelineId)
        {
            var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, CancellationToken.None);

            // An unknown id returns success without doing anything.
            if (timeline != null)
            {
                // Deletion goes by TimelineKey, not by the route id.
                await _timelineHandlerHelper.DeleteTimelineAsync(timeline.TimelineKey, CancellationToken.None);
            }
        }

        [HttpPatch]
        [ApiVersion(MajorVersions.Version2)]
        public async Task Patch(string timelineId, [FromBody] UpdateTimelineResource updateTimeline)
        {
            // Failures after this point are logged with the timeline id and then rethrown.
            try
            {
                var isAnonymousUser = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

                // Anonymous callers get an empty success and nothing is changed.
                if (isAnonymousUser)
                {
                    return;
                }

                var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, CancellationToken.None);

                if (timeline == null)
                {
                    throw new NotFoundException($"Timeline does not exist: {timelineId}");
                }

                // A timeline with no environment id has nowhere to store a display name, so PATCH
                // returns without checking access or writing.
                if (timeline.EnvironmentId == null)
                {
                    return;
                }

                var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(
                    timeline.EnvironmentId,
                    CancellationToken.None);

                // Write access is checked against the current display name, before any change.
                var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
                    timeline.OwnerId,
                    timeline.GetDeviceDisplayName(timelineEnvironment),
                    TimelineAccessType.Write,
                    CancellationToken.None);

                if (!hasAccess)
                {
                    throw new SecurityException("Not allowed.");
                }

                // A null UpdateDeviceDisplayName leaves the name as it is, and an empty string
                // clears it. Example: current 'Laptop' with request '' gives null, which differs,
                // so the name is cleared; a request of 'Laptop' matches and nothing is written.
                if (updateTimeline.UpdateDeviceDisplayName != null)
                {
                    var updatedDeviceDisplayName = updateTimeline.UpdateDeviceDisplayName == string.Empty
                        ? null
                        : updateTimeline.UpdateDeviceDisplayName;

                    // The null-conditional treats a missing environment record as having no name,
                    // so a non-empty name still gets written.
                    if (timelineEnvironment?.DeviceDisplayName != updatedDeviceDisplayName)
                    {
                        await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(
                            timeline.EnvironmentId,
                            updatedDeviceDisplayName,
                            CancellationToken.None);
                    }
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
