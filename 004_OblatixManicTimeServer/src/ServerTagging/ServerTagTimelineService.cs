/*
 * Finds and creates each user's server tag timeline, which is located by a single-instance key
 * built from the user id. It also tells whether a timeline is a tag timeline belonging to a given
 * device environment. The lookup and ensure methods first query the user database and return null
 * when the user id yields no users. The ensure path looks the timeline up by key and calls the
 * create overloads only when the lookup returns null. The create overloads generate a timeline key
 * when none is given, build a server master timeline with the tag change-log schema, and log the
 * creation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ServerTagging
{
	public class ServerTagTimelineService
	{
		private readonly IUserDatabase _userDatabase;
		private readonly ITimelineService _timelineService;
		private readonly GlobalAppSettings _globalAppSettings;

		public ServerTagTimelineService(
            IUserDatabase userDatabase,
            ITimelineService timelineService,
            GlobalAppSettings globalAppSettings)
		{
			_userDatabase = userDatabase;
			_timelineService = timelineService;
			_globalAppSettings = globalAppSettings;
		}

		public async Task<Timeline> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken)
		{
            cancellationToken.ThrowIfCancellationRequested();
            var users = await _userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false); //must exist
            // An unknown user id returns null without querying the timeline service.
            if (users.Any())
            {
                return await _timelineService.GetTimelineBySingleInstanceKeyAsync(GenerateServerTagSingleInstanceKey(userId), cancellationToken).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Is the timeline a server tag timeline created for the current device?
        /// </summary>
        public bool IsServerTagTimeline(Timeline timeline)
        {
            // The device id is the environment id from a settings snapshot taken fresh on each
            // call.
            return IsServerTagTimeline(timeline, _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId());
        }

        /// <summary>
        /// Is the timeline a server tag timeline created for the given device?
        /// </summary>
        public bool IsServerTagTimeline(Timeline timeline, string deviceEnvironmentId)
        {
            return IsServerTagTimeline(timeline.EnvironmentId, timeline.Schema.Type.Name, deviceEnvironmentId);
        }

        /// <summary>
        /// Is the timeline a server tag timeline created for the given device?
        /// </summary>
        public bool IsServerTagTimeline(string timelineEnvironmentId, string timelineSchemaName, string deviceEnvironmentId)
        {
            // Both the environment id and the schema type name must match, so a tag timeline from
            // another environment returns false.
            return timelineEnvironmentId == deviceEnvironmentId
                && timelineSchemaName == ChangeLogSchemas.Tag.Type.Name;
        }

        /// <summary>
        /// Creates the server tag timeline if it doesn't exist.
        /// </summary>
        public async Task<Timeline> EnsureServerTagTimelineCreatedForUserAsync(ServerUser user, CancellationToken cancellationToken)
		{
            cancellationToken.ThrowIfCancellationRequested();
            var users = await _userDatabase.GetUsersAsync(cancellationToken, user.UserId).ConfigureAwait(false); //must exist
            if (!users.Any())
            {
                return null;
            }

            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var deviceInfo = globalAppSettingsSnapshot.GetEnvironment();
            var createdFromEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo);

            //check if the user has a server tag timeline already
            var singleInstanceKey = GenerateServerTagSingleInstanceKey(user.UserId);
            var serverTagTimeline = await _timelineService.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline == null)
            {
                //create the server tag timeline
                serverTagTimeline = await CreateServerTagTimelineAsync(user, createdFromEnvironment, null, cancellationToken).ConfigureAwait(false);
            }

            return serverTagTimeline;
		}

        /// <summary>
        /// Creates the server tag timeline for the user.
        /// </summary>
        public Task<Timeline> CreateServerTagTimelineAsync(ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken = default)
        {
            // A fresh GUID string becomes the timeline key. Later lookups go through the
            // single-instance key, not this one.
            var timelineKey = Guid.NewGuid().ToString();
            return CreateServerTagTimelineAsync(timelineKey, user, createdFromEnvironment, timelineProperties, cancellationToken);
        }

        /// <summary>
        /// Creates the server tag timeline for the user.
        /// </summary>
        public async Task<Timeline> CreateServerTagTimelineAsync(string timelineKey, ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken)
        {
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var deviceInfo = globalAppSettingsSnapshot.GetEnvironment();
            var singleInstanceKey = GenerateServerTagSingleInstanceKey(user.UserId);
            // The current device environment is built here, while the caller's
            // createdFromEnvironment is passed alongside it. The timeline uses the tag change-log
            // schema.
            var create = CreateTimeline.ServerMaster(timelineKey, singleInstanceKey, SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo), user.UserId, null, ChangeLogSchemas.Tag, timelineProperties, createdFromEnvironment);
            var timeline = await _timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);
            // The log line is written only after the timeline service returns, so a create that
            // throws leaves no entry.
            ApplicationLog.WriteInfo($"Server tag timeline '{create.TimelineKey}' created for user '{user.UserId}, {user.Username}'.");
            return timeline;
        }

        /// <summary>
        /// For user 42 the key is "tag-42", so each user id maps to exactly one key.
        /// </summary>
        private string GenerateServerTagSingleInstanceKey(int userId) => $"tag-{userId}";
    }

}
