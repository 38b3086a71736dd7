using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
	/// <summary>
	/// Web UI endpoints over timelines grouped by environment. A "database" here is one
	/// environment, and DatabaseId is its EnvironmentId.
	/// </summary>
	[Route("ui-api/myTimelines")]
	public class MyTimelinesController : Controller
	{
		private readonly IUserDatabase _userDatabase;
		private readonly ITimelineService _timelineService;
		private readonly TimelineServiceHelper _timelineServiceHelper;
		private readonly Shared.Timelines.Diagnostics.TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly TimelineLockService _timelineLockService;
		private readonly IAuthorizer _authorizer;
		private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
		private readonly TimelinesViewHelper _timelinesViewHelper;
		private readonly RequestStore _requestStore;
		private readonly GlobalAppSettings _appSettings;
		private readonly IMultitenancySettings _multitenancySettings;

		public MyTimelinesController(
			IUserDatabase userDatabase,
			ITimelineService timelineService,
			TimelineServiceHelper timelineServiceHelper,
			Shared.Timelines.Diagnostics.TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			TimelineLockService timelineLockService,
			IAuthorizer authorizer,
			ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
			TimelinesViewHelper timelinesViewHelper, RequestStore requestStore,
			GlobalAppSettings appSettings,
			IMultitenancySettings multitenancySettings)
		{
			_userDatabase = userDatabase;
			_timelineService = timelineService;
			_timelineServiceHelper = timelineServiceHelper;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_timelineLockService = timelineLockService;
			_authorizer = authorizer;
			_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
			_timelinesViewHelper = timelinesViewHelper;
			_requestStore = requestStore;
			_appSettings = appSettings;
			_multitenancySettings = multitenancySettings;
		}

		[Authorize]
		[HttpGet]
		[Route("")]
		public async Task<DatabaseViewModel[]> Get(CancellationToken cancellationToken)
		{
			var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken);

			// Keyed by EnvironmentId. The projection below indexes this map directly, so a
			// timeline whose environment has no entry makes the whole request throw.
			var timelineEnvironments =
				(await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken)).ToDictionary(a => a.Environment.EnvironmentId);

			var snapshot = _appSettings.GetSnapshot();
			var deviceInfo = snapshot.GetEnvironment();

			// Every timeline owner must be present here, because the grouping below indexes
			// users[OwnerId] with no fallback.
			var users = (await _userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary(a => a.UserId);

			var isAuthorizedToEditTimelines = await _authorizer.IsAuthorizedAsync(Operation.EditTimelines, cancellationToken);

			Dictionary<string, ScreenshotsDiagnosticsViewModel[]> screenshotsDiagnostics;
			// With screenshots disabled the map stays empty, so every database reports an empty
			// diagnostics array.
			if (snapshot.GetScreenshotsSettings().Enabled)
			{
				var allScreenshotsDiagnostics =
					await _screenshotsDiagnosticsService.GetScreenshotsDiagnosticsAsync(
						timelines.Select(a=>a.OwnerId.ToString()).ToArray(),
						a => _timelinesViewHelper.GetDeviceName(a, deviceInfo.EnvironmentId, () => timelineEnvironments.GetValueOrDefault(a)?.Environment.DeviceSystemName) ?? "", users,
						cancellationToken);

				// Entries without a DatabaseId are dropped. The ?? "" only satisfies nullability
				// and is never reached after the Where.
				screenshotsDiagnostics =
					allScreenshotsDiagnostics.Where(a => a.DatabaseId != null).GroupBy(a => a.DatabaseId ?? "").ToDictionary(a=>a.Key, a=>a.ToArray());
			}
			else
			{
				screenshotsDiagnostics = new ();
			}

			// Each environment group becomes one DatabaseViewModel. Groups are sorted by device
			// display name.
			return timelines.Select(a => new
				{
					Timeline = a,
					Environment = timelineEnvironments[a.EnvironmentId].Environment,
					DeviceDisplayName = _timelinesViewHelper.GetDeviceName(a, deviceInfo, b => timelineEnvironments[b])
				})
				.GroupBy(a => new { EnvironmentId = a.Environment.EnvironmentId })
				.Select(a =>
				{
					// All owners come from the same users dictionary, so repeated owners are the
					// same instance and Distinct collapses them.
					var owners = a.Select(a => users[a.Timeline.OwnerId]).Distinct().ToArray();
					return new DatabaseViewModel
					{
						DatabaseId = a.Key.EnvironmentId,
						UserDisplayNames = owners.Select(a => a.DisplayName).ToArray(),
						Usernames = owners.Select(a => a.Username).ToArray(),
						DeviceDisplayName = a.First().DeviceDisplayName,
						NoOfTimelines = a.Count(),
						UpdatedUtcTime = a.OrderByDescending(a => a.Timeline.LastUpdate.UpdatedUtcTime).First().Timeline.LastUpdate.UpdatedUtcTime,
						Versions = a.Select(a => a.Environment.ApplicationVersion).Distinct().ToArray(),
						CanRename = isAuthorizedToEditTimelines,
						CanDelete = isAuthorizedToEditTimelines || (owners.Length == 1 && owners[0].UserId == _requestStore.User.UserId),
						IsServerDatabase = deviceInfo.EnvironmentId == a.Key.EnvironmentId,
						Timelines = a.Select(x => new TimelineViewModel
						{
							Username = owners.First(a => x.Timeline.OwnerId == a.UserId).DisplayName,
							TimelineKey = x.Timeline.TimelineKey,
							DisplayName = x.Timeline.Name ?? "",
							SchemaName = x.Timeline.Schema?.Type?.Name ?? "",
							CurrentChangeId = x.Timeline.GetLastChangeId()?.Sequence ?? 0,
							UpdatedUtcTime = x.Timeline.LastUpdate.UpdatedUtcTime,
							Version = x.Environment.ApplicationVersion,
							DeviceSystemName = _timelinesViewHelper.GetDeviceSystemName(x.Timeline, deviceInfo, id=> timelineEnvironments[id]) ?? "",
							CanDelete = isAuthorizedToEditTimelines || x.Timeline.OwnerId == _requestStore.User.UserId
						}).ToArray(),
						ScreenshotsDiagnostics = screenshotsDiagnostics.ContainsKey(a.Key.EnvironmentId) ? screenshotsDiagnostics[a.Key.EnvironmentId] : Array.Empty<ScreenshotsDiagnosticsViewModel>()
					};
				})
				.OrderBy(a=>a.DeviceDisplayName)
				.ToArray();
		}

		[Authorize]
		[HttpPost]
		[Route("deleteTimeline")]
		public async Task DeleteTimeline(string timelineKey)
		{
			// When the caller holds ModifyNotAllowed, the request ends without changes and without
			// an error.
			var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (modifyNotAllowed)
			{
				return;
			}

			// An unknown key is a silent no-op.
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, CancellationToken.None);
			if (timeline == null)
			{
				return;
			}

			await DeleteTimelineAsync(timeline, CancellationToken.None);
		}

		[Authorize]
		[HttpPost]
		[Route("deleteDatabase")]
		public async Task DeleteDatabase(string databaseId)
		{
			var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (modifyNotAllowed)
			{
				return;
			}

			var isAuthorizedToEditTimelines = await _authorizer.IsAuthorizedAsync(Operation.EditTimelines, CancellationToken.None);

			// Editors delete every timeline in the environment. Other users delete only the
			// timelines they own.
			var timelines = (await _timelineService.GetTimelinesAsync(CancellationToken.None))
				.Where(a => a.EnvironmentId == databaseId && (a.OwnerId == _requestStore.User.UserId || isAuthorizedToEditTimelines)).ToArray();

			foreach (var timeline in timelines)
			{
				await DeleteTimelineAsync(timeline, CancellationToken.None);
			}

			// Editors remove screenshots for the whole database. Others remove only their own
			// screenshots for it.
			if (isAuthorizedToEditTimelines)
			{
				await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(databaseId, CancellationToken.None);
			}
			else
			{
				await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(_requestStore.User.UserId.ToString(), databaseId, CancellationToken.None);
			}
		}

		[Authorize]
		[HttpPost]
		[Route("renameDatabase")]
		public async Task RenameDatabase(string databaseId, string name)
		{
			var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (modifyNotAllowed)
			{
				return;
			}

			await _authorizer.AssertAuthorizationAsync(Operation.RenameEnvironment, CancellationToken.None);

			// Blank names are ignored silently rather than clearing the display name.
			if (string.IsNullOrWhiteSpace(name))
			{
				return;
			}

			var environment = await _timelineEnvironmentDatabase.GetAsync(databaseId, CancellationToken.None);
			if (environment == null)
			{
				return;
			}

			// Under multitenancy, a database that holds any other user's timeline is left
			// unrenamed. A database with no timelines can still be renamed.
			if (_multitenancySettings.Enabled)
			{
				var timelines = await _timelineService.GetTimelinesAsync(CancellationToken.None).ConfigureAwait(false);
				if (timelines.Any(a => a.EnvironmentId == databaseId && a.OwnerId != _requestStore.User.UserId))
				{
					return;
				}
			}

			await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(
				environment.Environment.EnvironmentId, name, CancellationToken.None);
		}

		[Authorize]
		[HttpPost]
		[Route("deleteScreenshots")]
		public async Task DeleteScreenshots(string userId, string databaseId)
		{
			var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (modifyNotAllowed)
			{
				return;
			}

			// The comparison is against the Guid's default string form. Any other spelling of the
			// caller's own id is treated as another user and needs EditTimelines.
			if (userId != _requestStore.User.UserId.ToString())
			{
				await _authorizer.AssertAuthorizationAsync(Operation.EditTimelines, CancellationToken.None);
			}

			await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(userId, databaseId, CancellationToken.None);
		}

		/// <summary>
		/// Throws SecurityException when write access is missing. Inside DeleteDatabase this stops
		/// the loop, so later timelines and the screenshot cleanup are skipped.
		/// </summary>
		private async Task DeleteTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
		{
			var hasWriteAccessToTimeline = await _timelineServiceHelper.HasWriteAccessToTimelineAsync(timeline.OwnerId, cancellationToken);
			if (!hasWriteAccessToTimeline)
			{
				throw new SecurityException("Not allowed.");
			}

			// Holds the update lock, waiting up to 10 seconds for it, so the delete does not
			// interleave with a concurrent update of the same timeline.
			using (await _timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken))
			{
				await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "UserRequest", null, cancellationToken);
			}
		}
	}
}
