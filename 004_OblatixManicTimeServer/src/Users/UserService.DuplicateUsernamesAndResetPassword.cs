/*
 * Renames non-deleted users whose usernames collide, ignoring case, so that one user keeps each
 * name. Separately, it completes a password reset when the stored reset secret matches and is
 * under a day old. Both methods run inside a profiler task and pass the cancellation token to each
 * database call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
#pragma warning disable RCS1213
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.RenameDuplicateUsernames");

        var allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false));
        // Grouping uses OrdinalIgnoreCase, so "Ann" and "ann" collide; deleted users are filtered
        // out first and are never renamed.
        var usersWithDuplicateUsername = allUsers
            .Where(user => user.IsDeleted == false)
            .GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray())
            .Where(kvp => kvp.Value.Length > 1);

        foreach (var kvp in usersWithDuplicateUsername)
        {
            // Under Windows authentication, the group member whose UserKey matches the Windows
            // lookup keeps the name; otherwise, or with no match, the first member does.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(kvp.Key)
                : null;

            var activeUser = windowsUser != null
                ? kvp.Value.FirstOrDefault(user => user.UserKey == windowsUser.UserKey)
                : null;
            if (activeUser == null)
                activeUser = kvp.Value[0];

            int count = 0;
            foreach (var user in kvp.Value.Where(u => !ReferenceEquals(u, activeUser)))
            {
                // Suffixes run _old, _old1, _old2: three users named "bob" become bob, bob_old and
                // bob_old1.
                var newUsername = user.Username + "_old" + (count == 0 ? "" : count.ToString());
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                count = count + 1;
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
            }
        }
    }
#pragma warning restore RCS1213

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.ResetPasswordAsync");

        // A missing input throws, unlike the lookup failures below, which return null.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false));
        // SingleOrDefault throws if more than one non-deleted user shares this type and key.
        var user = users.SingleOrDefault();
        if (user == null)
            return null;
        if (user.PasswordResetSecret == null)
            return null;

        // The stored secret is base64-decoded before comparing; the token and cookie secret are
        // base64-encoded for storage.
        if (user.PasswordResetSecret.FromBase64() != manicTimeUser.PasswordResetSecret)
            return null;
        // The age check uses local time: a reset started more than one day ago returns null.
        if (user.PasswordResetDate == null || DateTime.Now.Subtract(user.PasswordResetDate.Value).TotalDays > 1)
            return null;

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = manicTimeUser.Token.ToBase64();
        var cookieSecret = manicTimeUser.CookieSecret.ToBase64();
        return await _userDatabase.SaveAsync(user.ResetPassword(passwordHash, token, cookieSecret), cancellationToken).ConfigureAwait(false);
    }
}
