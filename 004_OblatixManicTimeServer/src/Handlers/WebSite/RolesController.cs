/*
 * Serves the JSON API behind role management: it lists every visible server role and each team's
 * content reader and editor roles with their members, returns one role's current and possible
 * members for editing, replaces a role's membership from a posted list of usernames, and reports
 * which operations the caller may perform. Roles travel between these endpoints as the string
 * produced by ResourceRoleKey.Format, which the edit endpoints turn back into a key with
 * ResourceRoleKey.Parse. Under Windows authentication, saving a role can also create users for
 * names not yet in the user database.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
	[Route("ui-api/roles")]
	public class RolesController : Controller
	{
		private readonly IUserDatabase _userDatabase;
		private readonly IUserService _userService;
		private readonly ServerRoleDatabase _serverRoleDatabase;
		private readonly IWindowsUserFinder _windowsUserFinder;
		private readonly TeamDatabase _teamDatabase;
		private readonly ResourceService _resourceService;
		private readonly IAuthorizer _authorizer;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly GlobalAppSettings _globalAppSettings;

		/// <summary>
		/// The POST Edit compares against this key; the server-wide administrator role may only be
		/// changed when the user service allows editing users.
		/// </summary>
		private static readonly ResourceRoleKey AdministratorResourceRoleKey = new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);

		public RolesController(IUserDatabase userDatabase, IUserService userService, ServerRoleDatabase serverRoleDatabase, IWindowsUserFinder windowsUserFinder,
			TeamDatabase teamDatabase, ResourceService resourceService, IAuthorizer authorizer, IGlobalAppSettingsSnapshot appSettingsSnapshot,
			GlobalAppSettings globalAppSettings)
		{
			_userDatabase = userDatabase;
			_userService = userService;
			_serverRoleDatabase = serverRoleDatabase;
			_windowsUserFinder = windowsUserFinder;
			_teamDatabase = teamDatabase;
			_resourceService = resourceService;
			_authorizer = authorizer;
			_appSettingsSnapshot = appSettingsSnapshot;
			_globalAppSettings = globalAppSettings;
		}

		[Authorize]
		[HttpGet("")]
		public async Task<object> Get(CancellationToken cancellationToken)
		{
			await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, cancellationToken);

			var teams = await _teamDatabase.GetAllAsync(cancellationToken);
			// Teams are sorted by name here, and because LINQ's OrderBy is stable, the later sort
			// by RoleId keeps them in name order within each role.
			var teamResourceKeys = teams.OrderBy(a => a.Name).Select(a => new ResourceKey(ResourceType.Team, a.TeamId.ToString())).ToArray();
			var resourceNames = await _resourceService.GetResourceNamesAsync(teamResourceKeys.Concat(new[] { ResourceKey.Server }), cancellationToken);

			var settingsSnapshot = _globalAppSettings.GetSnapshot();

			// Visible server roles are added once, and each team adds a reader and an editor row,
			// so 3 visible roles and 2 teams give 7 rows.
			var allResourceRoleKeys = ServerRole.All
				.Where(a => a.IsVisible)
				.Select(a => new ResourceRoleKey(ResourceKey.Server, a.ServerRoleId))
				.Concat(teamResourceKeys.Select(a => new ResourceRoleKey(a, ServerRole.ContentReader.ServerRoleId)))
				.Concat(teamResourceKeys.Select(a => new ResourceRoleKey(a, ServerRole.ContentEditor.ServerRoleId)))
				.ToArray();

			var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken);
			int[] userIds = serverRoleMembers.Select(a => a.MemberId).Distinct().ToArray();
			// The user lookup is skipped when no role has members, which leaves an empty
			// dictionary.
			var members = userIds.Length == 0 ? new Dictionary<int, ServerUser>() : (await _userDatabase.GetUsersAsync(cancellationToken, userIds)).ToDictionary(a => a.UserId, a => a);
			// Only the role id is compared below, so a team role with the same id as the default
			// role is flagged as default too.
			var defaultRoleId = settingsSnapshot.GetPermissionsDefaultServerRoleId();

			// Each member id must be among the users loaded above, or the indexer throws.
			var usernamesByServerRole = serverRoleMembers.GroupBy(a => a.ResourceRoleKey).ToDictionary(a => a.Key, a => a.Select(c => c.MemberId).Distinct().Select(d => members[d].Username).ToArray());
			var model = new RolesModel
			{
				RoleWithUsers = allResourceRoleKeys.OrderBy(a => a.RoleId).Select(a =>
					new RoleModel
					{
						RoleId = a.Format(),
						Name = GetResourceRoleName(resourceNames.GetValueOrDefault(a.ResourceKey), a.RoleId),
						Users = usernamesByServerRole.GetValueOrDefault(a) ?? Array.Empty<string>(),
						IsDefault = a.RoleId == defaultRoleId ? true : null
					}).ToArray()
			};

			return model;
		}

		[Authorize]
		[HttpGet("edit")]
		public async Task<object> Edit(string roleId, CancellationToken cancellationToken)
		{
			await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, cancellationToken);

			var resourceRoleKey = ResourceRoleKey.Parse(roleId);

			var resources = await _resourceService.GetResourceNamesAsync(new[] { resourceRoleKey.ResourceKey }, cancellationToken);
			// Single throws unless exactly one name comes back for the parsed key.
			var resourceName = resources.Values.Single();

			var allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary(a => a.UserId, a => a);
			var assignedUserIds = await _serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken);
			var assignedUsernames = assignedUserIds.Select(a => allUsers[a].Username).ToArray();

			var model = new SaveRoleGetModel
			{
				Name = GetResourceRoleName(resourceName, resourceRoleKey.RoleId),
				AllUsers = allUsers.Values.Select(a => a.Username).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
				Users = assignedUsernames
			};
			return model;
		}

		[Authorize]
		[HttpPost("edit")]
		public async Task<object> Edit(string roleId, string selectedUsers)
		{
			// A caller granted ModifyNotAllowed is sent back to the roles page and the role is
			// left unchanged.
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
			{
				return Redirect("~/Roles/");
			}

			await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, CancellationToken.None);

			var resourceRoleKey = ResourceRoleKey.Parse(roleId);

			if (resourceRoleKey.Equals(AdministratorResourceRoleKey))
			{
				if (!_userService.CanEditUsers)
				{
					throw new InvalidOperationException("Cannot edit administrator permissions.");
				}
			}

			int[] assignedUserIds;
			// A null or empty list clears every member from the role.
			if (string.IsNullOrEmpty(selectedUsers))
			{
				assignedUserIds = Array.Empty<int>();
			}
			else
			{
				// One username per line. Distinct here is case-sensitive, but GetServerUsersAsync
				// matches names case-insensitively.
				var parsedUsernames = selectedUsers.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
				var users = await GetServerUsersAsync(parsedUsernames, CancellationToken.None);
				assignedUserIds = users.Select(a => a.UserId).ToArray();
			}

			// Names that matched no user are dropped, so the stored members are only the resolved
			// ids.
			await _serverRoleDatabase.SetMembersAsync(resourceRoleKey, CancellationToken.None, assignedUserIds);

			return Redirect("~/ui-api/Roles/");
		}

		[Authorize]
		[HttpGet("getLoggedUserRoles")]
		public async Task<object> GetLoggedUserRoles(CancellationToken cancellationToken)
		{
			// Each authorized operation becomes a camel-cased property set to true, and operations
			// that are not authorized are simply absent.
			var response = new ExpandoObject();
			var propertyBag = (IDictionary<string, object>)response;

			Operation[] authorizedOperations = await _authorizer.GetAuthorizedOperationsAsync(cancellationToken);

			foreach (var operation in authorizedOperations)
			{
				propertyBag[operation.ToString().ToCamelCase()] = true;
			}

			return propertyBag;
		}

		/// <summary>
		/// For example, a role named X on a team named Sales gives "X - [Team Sales]". A null or
		/// empty resource name gives just "X".
		/// </summary>
		private string GetResourceRoleName(string resourceName, int roleId) => string.IsNullOrEmpty(resourceName) ? ServerRole.Get(roleId).Name : $"{ServerRole.Get(roleId).Name} - [Team {resourceName}]";

		private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken)
		{
			// Matches stored usernames against the posted names, ignoring case.
			var existingUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken)).Where(a => parsedUsernames.Any(x => a.Username.Equals(x, StringComparison.OrdinalIgnoreCase))).ToArray();

			// Outside Windows authentication, only users already in the database can be assigned.
			if (_globalAppSettings.GetSnapshot().AuthenticationType() != "Windows")
			{
				return existingUsers.ToArray();
			}

			// The query is lazy. When the OS is not Windows it is never enumerated, so Find is
			// never called. Names Find cannot resolve are dropped.
			var windowsUsernames = parsedUsernames.Except(existingUsers.Select(a => a.Username).Distinct(), StringComparer.OrdinalIgnoreCase).Select(_windowsUserFinder.Find).Where(a => a != null);
			var windowsUsers = OperatingSystem.IsWindows() ? windowsUsernames.Cast<IUserSource>().ToArray() : Array.Empty<IUserSource>();

			var users = await _userService.GetOrCreateUsersAsync(windowsUsers, CancellationToken.None);

			// Existing users are combined with the users the user service returned for the Windows
			// accounts.
			return existingUsers.Union(users).ToArray();
		}
	}

	/// <summary>
	/// Response body of Get, with one entry per role row.
	/// </summary>
	public class RolesModel
	{
		public RoleModel[] RoleWithUsers { get; set; }
	}
}
