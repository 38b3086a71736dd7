/*
 * Lists, reads and re-homes timeline environments for the current user. Both GET actions go
 * through GetAllAndAccessibleTimelineEnvironmentsAsync. That method splits the environments
 * returned by TimelinesHandlerHelper into all of them and the ones that some returned timeline
 * uses. POST replaces an environment in four steps: it creates or updates the new environment
 * record, copies over the old device display name, moves screenshots from the old id to the new
 * one, and then locks each owned timeline that still uses the old id and points it at the new one.
 */
using Autofac;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

[Route("api/environments")]
[Authorize]
public class V3EnvironmentsController : Controller
{
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ITimelineService _timelineService;
    private readonly IUris _uris;
    private readonly TimelineLockService _timelineLockService;
    private readonly RequestStore _requestStore;
    private readonly ScreenshotsDatabase _screenshotsDatabase;

    public V3EnvironmentsController(
        TimelinesHandlerHelper timelinesHandlerHelper,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        ITimelineService timelineService,
        IUris uris,
        TimelineLockService timelineLockService,
        RequestStore requestStore,
        ScreenshotsDatabase screenshotsDatabase)
    {
        _timelinesHandlerHelper = timelinesHandlerHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineService = timelineService;
        _uris = uris;
        _timelineLockService = timelineLockService;
        _requestStore = requestStore;
        _screenshotsDatabase = screenshotsDatabase;
    }
        
    [HttpGet]
    [ApiVersion(MajorVersions.Version3)]
    public async Task<V3EnvironmentsResource> Get(bool ownedOnly, CancellationToken cancellationToken)
    {
        // Only Item2 is used, so the list holds just the environments that at least one returned
        // timeline points to; ownedOnly is passed straight through to the timeline query.
        var environments = (await GetAllAndAccessibleTimelineEnvironmentsAsync(ownedOnly, cancellationToken)).Item2;

        return V3EnvironmentsResource.Create(_uris, environments);
    }

    [Route("{environmentId}")]
    [HttpGet]
    [ApiVersion(MajorVersions.Version3)]
    public async Task<V3EnvironmentGetResource> Get(string environmentId, CancellationToken cancellationToken)
    {
        // ownedOnly is false here, so this lookup is never narrowed the way the list action can
        // be.
        var environments = await GetAllAndAccessibleTimelineEnvironmentsAsync(false, cancellationToken);

        var environment = environments.Item1.FirstOrDefault(a => a.Environment.EnvironmentId.EqualsIgnoringCase(environmentId));
        if (environment == null)
        {
            throw new NotFoundException("Environment does not exist: " + environmentId);
        }

        // An id that exists but that no returned timeline uses is reported as forbidden rather
        // than missing; both matches ignore case.
        var accessibleEnvironment = environments.Item2.FirstOrDefault(a => a.Environment.EnvironmentId.EqualsIgnoringCase(environmentId));
        if (accessibleEnvironment == null)
        {
            throw new SecurityException("Not allowed.");
        }

        return V3EnvironmentGetResource.Create(_uris, environment);
    }

    [HttpPost]
    [ApiVersion(MajorVersions.Version3)]
    public async Task<V3EnvironmentGetResource> Post([FromBody] V3EnvironmentPostResource environmentReplaceResource)
    {
        // CancellationToken.None is used throughout this action, so an aborted request does not
        // cancel the replacement once it has started.
        var timelinesResult = await _timelinesHandlerHelper.GetTimelinesAsync(null, true, null, null, true, CancellationToken.None);

        //filter only owner timelines with environment
        var ownedTimelinesWithReplacingEnvironmentId = 
            timelinesResult
            .Timelines
            .Where(a => a.EnvironmentId.EqualsIgnoringCase(environmentReplaceResource.ReplaceEnvironmentId))
            .ToArray();

        if (!ownedTimelinesWithReplacingEnvironmentId.Any())
        {
            throw new NotFoundException("Owned timeline with environment does not exists: " + environmentReplaceResource.ReplaceEnvironmentId);
        }

        SystemEnvironment systemEnvironment;
        if (environmentReplaceResource.Environment == null)
        {
            // With no environment in the body, the environment stored for the current request
            // becomes the replacement.
            systemEnvironment = _requestStore.Environment;
        }
        else
        {
            systemEnvironment = new SystemEnvironment();
            // Each posted key/value pair is copied into a fresh SystemEnvironment, whose
            // "environmentId" entry becomes the new id used below.
            environmentReplaceResource.Environment.Each(a => systemEnvironment.Add(a.Key, a.Value));
        }

        // The old record is read before the new one is written, so its device display name is
        // still there to copy; a null result skips the copy.
        var replacedTimelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(environmentReplaceResource.ReplaceEnvironmentId, CancellationToken.None);
        
        //create new environment
        var timelineEnvironment = await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(systemEnvironment, CancellationToken.None, false);
        if (timelineEnvironment == null)
        {
            throw new InvalidOperationException("Error updating system environment.");
        }

        //update device display name
        if (replacedTimelineEnvironment?.DeviceDisplayName != null)
        {
            // The returned record replaces timelineEnvironment, so the response shows the copied
            // display name.
            timelineEnvironment = await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(
                systemEnvironment["environmentId"], replacedTimelineEnvironment.DeviceDisplayName, CancellationToken.None);
        }

        // Screenshots for this user are re-keyed from the old environment id to the new one before
        // any timeline is changed.
        await _screenshotsDatabase.ReplaceEnvironmentAsync(_requestStore.User.UserId.ToString(), environmentReplaceResource.ReplaceEnvironmentId, systemEnvironment["environmentId"], CancellationToken.None);
        
        //update timelines
        foreach (var timeline in ownedTimelinesWithReplacingEnvironmentId)
        {
            // Each timeline is locked with a three-second timeout, and the lock is released at the
            // end of the using block before the next timeline is locked.
            using (var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None).ConfigureAwait(false))
            {
                // The id is checked again under the lock because the timeline may have been
                // re-homed after the unlocked list was read; timelines already moved are left as
                // they are.
                if (timelineLock.Timeline.EnvironmentId.EqualsIgnoringCase(environmentReplaceResource.ReplaceEnvironmentId))
                {
                    await _timelineService.SetHomeEnvironmentAsync(timelineLock.Timeline, systemEnvironment["environmentId"], false, _requestStore.Environment, CancellationToken.None);
                }
            }
        }

        return V3EnvironmentGetResource.Create(_uris, timelineEnvironment);

    }

    /// <summary>
    /// Returns (all, accessible). Example: timelines A and B on E1 and C on E2, with helper
    /// environments E1, E2 and E3, gives all = E1, E2, E3 and accessible = E1, E2.
    /// </summary>
    private async Task<Tuple<TimelineEnvironment[], TimelineEnvironment[]>> GetAllAndAccessibleTimelineEnvironmentsAsync(bool ownedOnly, CancellationToken cancellationToken)
    {
        var timelinesResult = await _timelinesHandlerHelper.GetTimelinesAsync(null, ownedOnly, null, null, true, cancellationToken);

        // Keys are exact environment ids, and two environments with the same id would make
        // ToDictionary throw.
        var environmentsDic = 
            timelinesResult
            .TimelineEnvironments
            .ToDictionary(a => a.Environment.EnvironmentId);

        var accessibleEnvironments =
            timelinesResult
                .Timelines
                .Select(a => environmentsDic[a.EnvironmentId])
                .Distinct()
                .ToArray();

        var allEnvironments = environmentsDic.Values.ToArray();
        return Tuple.Create(allEnvironments, accessibleEnvironments);
    }
}
