/*
 * Changes the account state of users already stored in the user database: unlocking a locked
 * account, forcing a password reset, refreshing names from the Windows directory and recording a
 * mail error. Each method runs inside a profiler scope. It loads the user from records not marked
 * as deleted, builds a changed user object from the stored one and saves it with SaveAsync. Unlock
 * and hard reset hash the new password and encode the token and cookie secret before passing them
 * to the stored user.
 */
namespace Oblatix.ManicTime.Server.Users;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        // The cast throws InvalidCastException if the source is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
            || string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }
        // SingleOrDefault gives null when nothing matches and throws when more than one record has
        // the same type and key.
        var dbUser = (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        // The method returns null both when the user is missing and when the decoded stored lock
        // secret differs from the supplied one.
        if (dbUser?.LockSecret is null || UserSecretEncoding.DecodeLockSecret(dbUser.LockSecret) != manicTimeUser.LockSecret) return null;

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

        var token = UserSecretEncoding.Encode(manicTimeUser.Token);
        var cookieSecret = UserSecretEncoding.Encode(manicTimeUser.CookieSecret);
        var unlocked = dbUser.Unlock(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(unlocked, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        if (string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }
        var dbUser = (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        // Unlike UnlockUserAsync, this method checks no lock secret, so any existing user that is
        // not deleted can be reset.
        if (dbUser is null) return null;

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

        var token = UserSecretEncoding.Encode(manicTimeUser.Token);
        var cookieSecret = UserSecretEncoding.Encode(manicTimeUser.CookieSecret);
        var resetUser = dbUser.ResetPasswordHard(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(resetUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        // The lookup runs only when the authentication type is exactly "Windows", and UserKey is
        // used as the security id.
        var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
        if (windowsUser is null) return;
        // Details get a 30 second limit. A null result or a null name keeps the current display
        // name.
        var info = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        var name = info?.Name;
        // The method saves only on a change. For example, if the name is the same but the username
        // differs, it still saves the new username and keeps DisplayName.
        if ((name is not null && user.DisplayName != name) || user.Username != windowsUser.Username)
            await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
    }


    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false)).SingleOrDefault() ?? throw new ArgumentException($"User with id {userId} could not be found.");
        // Only "ManicTime" users with a non-empty LockSecret can take a mail error. Any other user
        // makes this method throw.
        if(user.UserType!="ManicTime") throw new InvalidOperationException("Invalid user type");
        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
