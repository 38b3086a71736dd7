/*
 * Makes sure a server administrator exists at startup. With AddAdmin set, it validates any
 * supplied password and then makes the named user an administrator, using "admin" when no username
 * is given. Without AddAdmin and without NoAdmin, it acts only when no administrator exists, and
 * it never applies the password. The work runs through IScopedTaskRunner, which supplies the user
 * service and the role database. A missing user is created locked. The user is then removed from
 * the no-permissions role and added to the administrator role.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security
{
    public class ManicTimeSecurity : ISecurityService
    {
        public const string DefaultAdministratorUsername = "admin";

        private readonly ServerStartupArguments _startupArguments;
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly IUserDatabase _userDatabase;
        private readonly TokenGenerator _tokenGenerator;
        private readonly PasswordValidator _passwordValidator;
        private readonly MailUrlBuilder _mailUrlBuilder;

        public ManicTimeSecurity(ServerStartupArguments startupArguments, IScopedTaskRunner scopedTaskRunner, IUserDatabase userDatabase,
            TokenGenerator tokenGenerator, PasswordValidator passwordValidator, MailUrlBuilder mailUrlBuilder)
        {
            _startupArguments = startupArguments;
            _scopedTaskRunner = scopedTaskRunner;
            _userDatabase = userDatabase;
            _tokenGenerator = tokenGenerator;
            _passwordValidator = passwordValidator;
            _mailUrlBuilder = mailUrlBuilder;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // NoAdmin skips everything only when AddAdmin is not set; AddAdmin takes precedence.
            if (!_startupArguments.AddAdmin && _startupArguments.NoAdmin)
            {
                return StartupServiceStartResult.NotStarted;
            }

            var username = _startupArguments.Username ?? DefaultAdministratorUsername;
            var password = _startupArguments.Password;
            // A supplied password is checked only in AddAdmin mode. A failure throws with the
            // validator's message before any user is looked up or changed.
            if (_startupArguments.AddAdmin && password != null)
            {
                var validation = _passwordValidator.Validate(password, username);
                if (!validation.Success)
                {
                    throw new InvalidOperationException(validation.Message);
                }
            }

            using (Profiler.Task("AddAdministrator (ManicTime user)"))
            {
                // The password reaches AddAdministratorAsync only in AddAdmin mode, so a password
                // given without AddAdmin is ignored.
                await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
                    (a, c) => AddAdministratorAsync(username, _startupArguments.AddAdmin ? password : null, a, c, cancellationToken),
                    cancellationToken);
            }

            // Reports Started only in AddAdmin mode, even when the fallback path has just created
            // an administrator.
            return _startupArguments.AddAdmin
                ? StartupServiceStartResult.Started
                : StartupServiceStartResult.NotStarted;
        }

        private async Task AddAdministratorAsync(string username, string password, IUserService userService,
            ServerRoleDatabase serverRoleDatabase, CancellationToken cancellationToken)
        {
            var administratorRoleKey = new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
            // Fallback mode: if the administrator role already has any member, nothing is changed.
            if (!_startupArguments.AddAdmin)
            {
                var administrators = await serverRoleDatabase.GetServerRoleMembersAsync(administratorRoleKey, cancellationToken).ConfigureAwait(false);
                if (administrators.Any()) return;

                ConsoleWriter.Info($"Admin does not exist. Setting user {username} as server administrator.");
            }
            else
            {
                ConsoleWriter.Info($"Setting user {username} as server administrator.");
            }

            // The username serves as both name and display name of the source used to look up the
            // user.
            var userSource = new ManicTimeUser(username, username, null, null, null, null, null);
            var user = await userService.GetAsync(userSource, cancellationToken).ConfigureAwait(false);
            if (user == null)
            {
                // Created locked, as an administrator creates users; the password (or the link) unlocks it.
                user = await _userDatabase.SaveAsync(ServerUser.CreateNew(userSource.UserType, userSource.UserKey, username, username,
                    null, null, null, _tokenGenerator.Generate().AsLockSecret(), 1, null), cancellationToken).ConfigureAwait(false);
                ConsoleWriter.Info("User created.");
            }
            else
            {
                ConsoleWriter.Info("User found.");
            }

            // With a password, the account gets a hard reset with two newly generated tokens.
            // Without one, a still-locked account prints the set-password URL, built from its
            // base64-decoded lock secret.
            if (password != null)
            {
                user = await userService.ResetPasswordHardAsync(new ManicTimeUser(user.Username, user.DisplayName, password,
                    _tokenGenerator.Generate(), _tokenGenerator.Generate(), null, null), cancellationToken).ConfigureAwait(false);
            }
            else if (user.LockSecret != null)
            {
                ConsoleWriter.Info($"The user sets its password at {_mailUrlBuilder.GetSetPasswordUrl(user.LockSecret.FromBase64())}");
            }

            // The user is taken out of the no-permissions role before being added as
            // administrator, so the two memberships do not coexist.
            await serverRoleDatabase.RemoveMembersAsync(
                    new ResourceRoleKey(ResourceKey.Server, ServerRole.NoPermissions.ServerRoleId), cancellationToken, user.UserId)
                .ConfigureAwait(false);

            await serverRoleDatabase.AddMembersAsync(administratorRoleKey, cancellationToken, user.UserId).ConfigureAwait(false);

            ConsoleWriter.Success($"User {user.Username} successfully set as server administrator.");
        }
    }
}
