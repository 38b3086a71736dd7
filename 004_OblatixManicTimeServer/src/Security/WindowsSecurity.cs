/*
 * Startup service that makes sure a Windows account holds the server Administrator role.
 * StartAsync chooses the account. With AddAdmin, it uses either the current process identity or a
 * named login looked up through the user finder. Without AddAdmin, on a Windows host where NoAdmin
 * is not set, it leaves the account null. The work then runs in a scoped task that supplies the
 * user service and the role database. There, a null account falls back to the current identity
 * only when no administrator exists. The chosen user is then fetched or created, removed from No
 * permissions and added to Administrator.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security
{
	[SupportedOSPlatform("windows")]
	public class WindowsSecurity : ISecurityService
	{
		private readonly ServerStartupArguments _startupArguments;
		private readonly IScopedTaskRunner _scopedTaskRunner;
		private readonly IWindowsUserFinder _windowsUserFinder;

		public WindowsSecurity(ServerStartupArguments startupArguments, IScopedTaskRunner scopedTaskRunner,
			IWindowsUserFinder windowsUserFinder)
		{
			_startupArguments = startupArguments;
			_scopedTaskRunner = scopedTaskRunner;
			_windowsUserFinder = windowsUserFinder;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			WindowsUser windowsUser;
			if (_startupArguments.AddAdmin)
			{
				if (string.IsNullOrEmpty(_startupArguments.Username))
				{
					ConsoleWriter.Info($"Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
					windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
				}
				else
				{
					ConsoleWriter.Info($"Setting user {_startupArguments.Username} as server administrator.");

					windowsUser = _windowsUserFinder.Find(_startupArguments.Username);

					if (windowsUser == null)
					{
						ConsoleWriter.Info($"Login name {_startupArguments.Username} not found.");

						// A named login that cannot be found ends startup as Started without
						// assigning any role.
						return StartupServiceStartResult.Started;
					}

					ConsoleWriter.Info($"Login name {_startupArguments.Username} found.");
				}
			}
			else
			{
				// Without AddAdmin, nothing happens on non-Windows hosts or when NoAdmin is set. A
				// null user tells the scoped task to act only if no administrator exists yet.
				if (HostEnvironment.Type != HostEnvironmentType.Windows || _startupArguments.NoAdmin) return StartupServiceStartResult.NotStarted;
				windowsUser = null;
			}

			using (Profiler.Task("AddAdministrator (WindowsUser)"))
			{
				// The lambda receives the scoped user service and role database and captures
				// windowsUser, so a null value reaches the implicit branch below.
				await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
					(a, c) => CreateWindowsUserAdministratorAsync(windowsUser, a, c, cancellationToken),
					cancellationToken);
			}

			// Started is reported only when an administrator was explicitly requested. The
			// implicit path reports NotStarted even when it has added one.
			return _startupArguments.AddAdmin
				? StartupServiceStartResult.Started
				: StartupServiceStartResult.NotStarted;
		}

		private async Task CreateWindowsUserAdministratorAsync(WindowsUser windowsUser, IUserService userService,
			ServerRoleDatabase serverRoleDatabase, CancellationToken cancellationToken)
		{
			var administratorRoleKey = new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
			if (windowsUser == null)
			{
				var administrators = await serverRoleDatabase.GetServerRoleMembersAsync(administratorRoleKey, cancellationToken)
					.ConfigureAwait(false);
				// Any existing administrator leaves the implicit path with roles unchanged.
				if (administrators.Any()) return;

				ConsoleWriter.Info($"Admin does not exist. Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
				windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
			}

			ConsoleWriter.Info("Checking if user already exists...");
			var userResult = await userService.GetOrCreateUserAsync(windowsUser, cancellationToken)
				.ConfigureAwait(false);
			ConsoleWriter.Info(userResult.ExistingUserFound
				? "User found."
				: "User created.");

			// The user leaves the No permissions role before joining Administrator, so it does not
			// end up holding both server-level roles.
			await serverRoleDatabase.RemoveMembersAsync(
					new ResourceRoleKey(ResourceKey.Server, ServerRole.NoPermissions.ServerRoleId), cancellationToken,
					userResult.ServerUser.UserId)
				.ConfigureAwait(false);

			await serverRoleDatabase.AddMembersAsync(
					new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), cancellationToken,
					userResult.ServerUser.UserId)
				.ConfigureAwait(false);

			ConsoleWriter.Success($"User {userResult.ServerUser.Username} successfully set as server administrator.");
		}
	}
}
