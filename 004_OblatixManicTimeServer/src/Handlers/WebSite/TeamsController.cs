/*
 * Serves the team-management endpoints under ui-api/teams: listing teams with member counts,
 * returning one team's members as "username;device" text lines for editing, saving members either
 * from that text or from a string array, and deleting a team. Each write endpoint first returns
 * without changes when the caller is authorized for ModifyNotAllowed, and only then asserts
 * EditTeams before touching the team database. Text lines are split by ParseTeamMember and
 * resolved to server users by GetServerUsersAsync, and names that resolve to no user are dropped.
 * Deleting a team also removes the email reports tied to it from global settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.Handlers.WebSite {
	[Route("ui-api/teams")]
	public class TeamsController : Controller {
		private readonly IUserDatabase _userDatabase;
		private readonly IUserService _userService;
		private readonly TeamDatabase _teamDatabase;
		private readonly IWindowsUserFinder _windowsUserFinder;
		private readonly UsersParsingService _usersParsingService;
		private readonly IAuthorizer _authorizer;
		private readonly GlobalAppSettings _globalAppSettings;

		public TeamsController(
			IUserDatabase userDatabase,
			IUserService userService,
			TeamDatabase teamDatabase,
			IWindowsUserFinder windowsUserFinder,
			UsersParsingService usersParsingService,
			IAuthorizer authorizer,
			GlobalAppSettings globalAppSettings) {
			_userDatabase = userDatabase;
			_userService = userService;
			_teamDatabase = teamDatabase;
			_windowsUserFinder = windowsUserFinder;
			_usersParsingService = usersParsingService;
			_authorizer = authorizer;
			_globalAppSettings = globalAppSettings;
		}

		[Authorize]
		[HttpGet("")]
		public async Task<object> Get(CancellationToken cancellationToken) {
			// Listing needs EditTeams too, and the result carries only id, name and member count,
			// not the members themselves.
			await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, cancellationToken);
			var teams = await _teamDatabase.GetAllAsync(cancellationToken);

			return new TeamsModel {
				TeamWithUsers = teams.Select(a => new TeamModel {
					TeamId = a.TeamId,
					Name = a.Name,
					Count = a.Members.Length
				}).ToArray()
			};
		}

		[Authorize]
		[HttpGet("edit")]
		public async Task<object> Edit(int? teamId, CancellationToken cancellationToken) {
			await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, cancellationToken);

			// With no teamId, an unsaved team is built only so that the member list below is
			// empty; the model shows "" instead of its name.
			var team = !teamId.HasValue
				? Team.CreateNew("new team")
				: await _teamDatabase.GetAsync(teamId.Value, cancellationToken);

			var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken);

			return new SaveTeamGetModel {
				Name = teamId == null ? "" : team.Name,
				AllUsers = allUsers.Select(a => a.Username).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
				Users = team.Members
					.Select(a => {
						// Members whose UserId is not among the users not marked as deleted get a
						// null user and are removed by the Where below.
						var user = allUsers.FirstOrDefault(c => c.UserId == a.UserId);
						return new { User = user, SourceName = a.DeviceName };
					})
					.Where(a => a.User != null)
					.Select(a => FormatTeamMember(a.User.Username, a.SourceName))
					.ToArray()
			};
		}

		[Authorize]
		[HttpPost("edit")]
		public async Task Edit(int? teamId, string name, string selectedUsers) {
			// A caller authorized for ModifyNotAllowed gets a silent no-op; only other callers go
			// on to the EditTeams assertion.
			var isAuthorized = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (isAuthorized) {
				return;
			}

			await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, CancellationToken.None);

			var teams = await _teamDatabase.GetAllAsync(CancellationToken.None);

			// Names must be unique ignoring case among the other teams; the edited team is
			// excluded, so re-saving with its own name passes.
			if (teams.Any(a => (teamId == null || teamId != a.TeamId) && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) {
				throw new Exception($"Team with name {name} already exists.");
			}

			var team = teamId == null
				? Team.CreateNew(name)
				: teams.Single(a => a.TeamId == teamId.Value).UpdateName(name);

			if (!string.IsNullOrEmpty(selectedUsers)) {
				// Each line is one member: "ann;PC1" becomes ("ann","PC1") and "bob" becomes
				// ("bob", null).
				var parsedTeamMembers = selectedUsers.SplitIntoLines(StringSplitOptions.None).Select(ParseTeamMember).ToArray();
				var parsedUsernames = parsedTeamMembers.Select(a => a.Item1).Distinct().ToArray();
				var users = await GetServerUsersAsync(parsedUsernames, CancellationToken.None);
				var serverUsers = users.ToDictionary(a => a.Username, a => a, StringComparer.OrdinalIgnoreCase);
				// Lines whose username resolved to no server user are dropped; a user named on
				// several lines yields one member per line, each with that line's device name.
				var teamMembers = parsedTeamMembers.Where(a => serverUsers.ContainsKey(a.Item1)).Select(a => new TeamMember(serverUsers[a.Item1].UserId, a.Item2));
				team = team.SetMembers(teamMembers);
			} else {
				// A null or empty selectedUsers clears every member of the team.
				team = team.SetMembers(Array.Empty<TeamMember>());
			}

			await _teamDatabase.SaveAsync(team, CancellationToken.None);
		}

		[Authorize]
		[HttpPost("saveTeam")]
		public async Task<int> SaveTeam(int? teamId, string name, string[] userIds) {
			// A null userIds returns -1 before any authorization check; -1 is also the result for
			// a ModifyNotAllowed caller.
			if (userIds == null) {
				return -1;
			}

			var isAuthorized = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (isAuthorized) {
				return -1;
			}

			await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, CancellationToken.None);

			var team = teamId == null
				? Team.CreateNew(name)
				: (await _teamDatabase.GetAsync(teamId.Value, CancellationToken.None)).UpdateName(name);

			team = team.SetMembers(_usersParsingService.ParseTeamMembers(userIds));

			// The id is read from the team returned by SaveAsync, so a newly created team reports
			// the id it was saved with.
			team = await _teamDatabase.SaveAsync(team, CancellationToken.None);

			return team.TeamId;
		}

		[Authorize]
		[HttpPost("delete")]
		public async Task Delete(int teamId) {
			var isAuthorized = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

			if (isAuthorized) {
				return;
			}

			await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, CancellationToken.None);

			try {
				await _teamDatabase.DeleteAsync(teamId, CancellationToken.None);
				var globalSettings = _globalAppSettings.GetSnapshot(null, false);
				// After the delete, reports aimed at this team are removed, and state entries are
				// kept only for the remaining reports, matched by Id; a report with no state entry
				// yields null from SingleOrDefault.
				var mailReportsToSave = globalSettings.GetEmailReportingReports().Where(a => a.TeamId != teamId).ToArray();
				var mailReportStates = globalSettings.GetEmailReportingStateReports();
				var reportStatesToSave = mailReportsToSave.Select(a => mailReportStates.SingleOrDefault(c => c.Id == a.Id)).ToArray();

				// Both lists are written through one global-scope updater and take effect only on
				// CommitAsync.
				using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
				updater.SetEmailReportingReports(mailReportsToSave);
				updater.SetEmailReportingStateReports(reportStatesToSave);
				await updater.CommitAsync(CancellationToken.None);
			}
			catch (InvalidOperationException e) {
				ApplicationLog.WriteError(e);
			}
		}

		private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken) {
			// Starts from the users not marked as deleted whose username matches a requested name
			// ignoring case.
			var existingUsers = (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken))
														.Where(a => parsedUsernames.Any(c => a.Username.Equals(c, StringComparison.OrdinalIgnoreCase)))
														.ToArray();
			// Without Windows authentication, only these existing users count.
			if (_globalAppSettings.GetSnapshot(null, false).AuthenticationType() != "Windows") {
				return existingUsers;
			}
			// On a Windows host, requested names with no existing user are looked up as Windows
			// accounts, and those found are fetched or created by the user service; on other hosts
			// nothing is added.
			var windowsUsers = OperatingSystem.IsWindows()
				? parsedUsernames
					.Except(existingUsers.Select(a => a.Username).Distinct(), StringComparer.OrdinalIgnoreCase)
					.Select(a => _windowsUserFinder.Find(a))
					.Where(a => a != null)
					.Cast<IUserSource>()
					.ToArray()
				: Array.Empty<IUserSource>();
			var windowsUsersInDb = await _userService.GetOrCreateUsersAsync(windowsUsers, cancellationToken);
			return existingUsers.Union(windowsUsersInDb).ToArray();
		}

		/// <summary>
		/// Inverse of ParseTeamMember: "ann" with device "PC1" becomes "ann;PC1", and with no
		/// device it stays "ann".
		/// </summary>
		private string FormatTeamMember(string username, string deviceName) {
			if (deviceName == null) {
				return username;
			}

			return $"{username};{deviceName}";
		}

		private Tuple<string, string> ParseTeamMember(string identifier) {
			// Splits at the first semicolon, so "ann;PC1;x" gives ("ann","PC1;x"); a missing or
			// trailing semicolon, as in "ann;", gives ("ann", null) with whitespace trimmed, and
			// only this branch trims.
			var index = identifier.IndexOf(';');

			if (index == -1 || index == identifier.Length - 1) {
				return Tuple.Create(identifier.TrimEnd(';').Trim(), (string)null);
			}

			return Tuple.Create(identifier.Substring(0, index), identifier.Substring(index + 1));
		}
	}
}
