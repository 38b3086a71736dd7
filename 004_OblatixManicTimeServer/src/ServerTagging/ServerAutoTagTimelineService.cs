/*
 * Creates an auto-tag change-log timeline for one user through ITimelineService and logs the
 * outcome. The short overload supplies a fresh GUID string as the timeline key and delegates to
 * the full overload. The full overload stamps the server's current environment, derives a per-user
 * single-instance key and hands both to CreateTimeline.External.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerAutoTagTimelineService
	{
	#region Fields

	private readonly ITimelineService _timelineService;
	private readonly GlobalAppSettings _globalAppSettings;

	#endregion Fields

	#region Constructors

	public ServerAutoTagTimelineService(ITimelineService timelineService, GlobalAppSettings globalAppSettings)
		{
		_timelineService = timelineService;
		_globalAppSettings = globalAppSettings;
		}

	#endregion Constructors

	#region Methods

	public Task<Timeline> CreateServerAutoTagTimelineAsync(ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken = default)
		{
		return CreateServerAutoTagTimelineAsync(Guid.NewGuid().ToString(), user, createdFromEnvironment, timelineProperties, cancellationToken);
		}

	public async Task<Timeline> CreateServerAutoTagTimelineAsync(string timelineKey, ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken)
		{
		// Built fresh on each call from SystemInfo.Current and a settings snapshot;
		// createdFromEnvironment is passed through separately and unchanged.
		var systemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _globalAppSettings.GetSnapshot().GetEnvironment());

		// The key depends only on the user id, so every auto-tag timeline created for user 42
		// carries 'autotag-42', while the timeline key may differ per call.
		var singleInstanceKey = GenerateServerAutoTagSingleInstanceKey(user.UserId);
		var create = CreateTimeline.External(timelineKey, singleInstanceKey, systemEnvironment, user.UserId, null, ChangeLogSchemas.AutoTag, timelineProperties, createdFromEnvironment, null);
		// The log line below runs only after creation succeeds; an exception from the service
		// propagates without any log entry.
		var timeline = await _timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);
		ApplicationLog.WriteInfo($"Server autotag timeline '{create.TimelineKey}' created for user '{user.UserId}, {user.Username}'.");
		return timeline;
		}

	private string GenerateServerAutoTagSingleInstanceKey(int userId)
		{
		return $"autotag-{userId}";
		}

	#endregion Methods
	}
