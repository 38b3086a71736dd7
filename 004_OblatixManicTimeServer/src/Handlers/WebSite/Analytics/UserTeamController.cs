/*
 * Returns the users and teams a caller may pick from in analytics views, scoped by what the caller
 * is authorized to see. Get chooses one of three tiers: full ViewTimelines permission lists every
 * team and every user with active timelines. Team-scoped permission limits both lists to the
 * authorized teams and their members, and otherwise only the caller's own user is returned. Each
 * tier passes its chosen users to GetUserTeamModelsAsync, which attaches each user's visible
 * devices. Users and teams are sorted by name.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Teams;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

// ReSharper disable once CheckNamespace
// ReSharper disable once ClassWithVirtualMembersNeverInherited.Global
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    using Host;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;



    /// <summary>
    /// Id and Name both carry the device name. IsServerTagTimeline marks devices holding a server
    /// tag timeline, which GetUserTeamModelsAsync drops before returning.
    /// </summary>
    public class DeviceModel
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool IsServerTagTimeline { get; set; }
    }


    public class TeamViewModel
    {
        public string TeamId { get; set; }
        public string Name { get; set; }
    }

    public class UserViewModel
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public DeviceModel[] Devices { get; set; }
    }

    /// <summary>
    /// Teams stays null when the caller has neither full nor team-scoped access.
    /// </summary>
    public class UserTeamModel
    {
        public UserViewModel[] Users { get; set; }
        public TeamViewModel[] Teams { get; set; }
    }

    [Route("ui-api/analytics/userTeam")]
    public class UserTeamController : Controller
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly TeamDatabase _teamDatabase;
        private readonly RequestStore _requestStore;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;

        public UserTeamController(CommonReportingQueries commonReportingQueries, TeamDatabase teamDatabase, RequestStore requestStore,
            ServerTagTimelineService serverTagTimelineService, IAuthorizer authorizer, GlobalAppSettings globalAppSettings)
        {
            _commonReportingQueries = commonReportingQueries;
            _teamDatabase = teamDatabase;
            _requestStore = requestStore;
            _serverTagTimelineService = serverTagTimelineService;
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet, Route("")]
        public async Task<object> Get()
        {
            // Full permission short-circuits the team checks below, so such a caller sees every
            // team without needing any team authorization.
            var authorized = await _authorizer.IsAuthorizedAsync(Operation.ViewTimelines, CancellationToken.None);

            if (authorized)
            {
                var teams = (await _teamDatabase.GetAllAsync(CancellationToken.None)).Select(a => new TeamViewModel
                    {
                        TeamId = a.TeamId.ToString(),
                        Name = a.Name
                    })
                    .OrderBy(a => a.Name).ToArray();

                
                var serverUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync(CancellationToken.None);
                
                var users = (await GetUserTeamModelsAsync(serverUsers, CancellationToken.None))
                    .OrderBy(a => a.Name)
                    .ToArray();

                return new UserTeamModel
                {
                    Users = users,
                    Teams = teams
                };
            }
            var authorizedTeamIds = await _authorizer.GetAuthorizedTeamIdsAsync(Operation.ViewTimelines, CancellationToken.None);

            if (authorizedTeamIds.Any())
            {
                var databaseTeams = await _teamDatabase.GetAllAsync(CancellationToken.None);

                // Authorized ids with no matching team in the database are ignored, so only teams
                // present in both lists are shown.
                var authorizedTeams = databaseTeams.Where(a => authorizedTeamIds.Any(c => c == a.TeamId)).ToArray();

                var teams = authorizedTeams.Select(a => new TeamViewModel
                    {
                        TeamId = a.TeamId.ToString(),
                        Name = a.Name
                    })
                    .OrderBy(a => a.Name).ToArray();


                var members = authorizedTeams.SelectMany(a => a.Members).Distinct().ToArray();

                var serverUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync(CancellationToken.None);

                // Keeps users who are members of an authorized team. The caller's own user also
                // passes, but only when at least one member exists, because that check sits inside
                // members.Any.
                var filteredServerUsers = serverUsers.Where(a => members.Any(
                    c => c.UserId == a.UserId || a.UserId == _requestStore.User.UserId)).ToArray();

                var users = (await GetUserTeamModelsAsync(filteredServerUsers, CancellationToken.None))
                    .OrderBy(a => a.Name)
                    .ToArray();

                return new UserTeamModel
                {
                    Users = users,
                    Teams = teams
                };
            }

            var allServerUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync(CancellationToken.None);

            // Fallback with no team access: only users whose id matches the requesting user are
            // listed, and no teams are returned.
            var ownUsers = allServerUsers.Where(a => a.UserId == _requestStore.User.UserId).ToArray();

            var ownUserModels = (await GetUserTeamModelsAsync(ownUsers, CancellationToken.None))
                .OrderBy(a => a.Name)
                .ToArray();

            return new UserTeamModel
            {
                Users = ownUserModels
            };
        }

        /// <summary>
        /// Builds one UserViewModel per given user, in input order; callers sort the result by
        /// name.
        /// </summary>
        private async Task<UserViewModel[]> GetUserTeamModelsAsync(IEnumerable<CommonReportUser> serverUsers, CancellationToken cancellationToken)
        {
            // Devices and the environment snapshot are read once per call and reused for every
            // user in the loop.
            var devices = await _commonReportingQueries.GetDevicesAsync(null, cancellationToken);

            var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();

            return serverUsers.Select(u =>
            {
                // A device belongs to a user when any of its timelines is owned by that user and
                // is either the caller's own or not private. Other users' private timelines
                // therefore never make a device visible.
                var models = devices.Where(a => a.Timelines.Any(t => t.Owner.UserId == u.UserId && 
                                                                     (t.Owner.UserId == _requestStore.User.UserId || !t.IsPrivate)))
                    .Select(a => new DeviceModel
                    {
                        Id = a.DeviceName,
                        Name = a.DeviceName,
                        IsServerTagTimeline = a.Timelines.Any(a => _serverTagTimelineService.IsServerTagTimeline(a.EnvironmentId,
                            a.SchemaName, deviceInfo.EnvironmentId))
                    }).Where(a => a.IsServerTagTimeline == false).OrderBy(a => a.IsServerTagTimeline == true)
                    .ThenBy(a => a.Name).ToArray();
                // Devices is filled only when two or more remain after dropping devices flagged as
                // server tag timelines. A device is flagged when any of its timelines, not only
                // the user's, matches the current environment. A user with one visible device gets
                // an empty array.
                return new UserViewModel
                {
                    UserId = u.UserId.ToString(),
                    Name = u.DisplayName,
                    Devices = models.Length > 1 ? models : new DeviceModel[0]
                };
            }).ToArray();
        }
    }
}
