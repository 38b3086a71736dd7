/*
 * Handles account lifecycle on the user store: creating a ManicTime user, changing a user's email,
 * and deactivating a user. Each method looks up or saves users through _userDatabase. Creation
 * notifies the screenshot diagnostics service only after the save, so it receives the stored
 * user's id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.CreateUserAsync", null);

        // Throws InvalidCastException if the source is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
            || string.IsNullOrEmpty(manicTimeUser.Username)
            || !manicTimeUser.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // A new user is stored with the "ManicTime" type, the converted lock secret and 1 in the
        // ninth argument.
        var lockSecret = manicTimeUser.LockSecret.AsLockSecret();
        var newUser = ServerUser.CreateNew(
            "ManicTime",
            manicTimeUser.UserKey,
            manicTimeUser.Username,
            manicTimeUser.DisplayName,
            null,
            null,
            null,
            lockSecret,
            1,
            null);

        // The saved instance replaces newUser, so the UserId passed on below is the one the
        // database returned.
        newUser = await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);

        await _screenshotsDiagnosticsService.HandleUserCreatedAsync(newUser.UserId, cancellationToken).ConfigureAwait(false);

        return newUser;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.ChangeUserEmailAsync", null);

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one non-deleted user matches the id.
        var user = users.SingleOrDefault();

        if (user is null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // Users of any other type are reported as not found, so only ManicTime accounts can change
        // email.
        if (user.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        // The email is lowercased for the third argument, and a null email stays null. Two freshly
        // generated base64 tokens go to ResetPasswordHard. CancellationToken.None means the
        // caller's token cannot cancel this save.
        await _userDatabase.SaveAsync(
            user
                .Update(email, user.Name, email?.ToLowerInvariant())
                .ResetPasswordHard(user.Password, _tokenGenerator.Generate().ToBase64(), _tokenGenerator.Generate().ToBase64()),
            CancellationToken.None);

        _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", user.UserId, user.UserKey, user.Username);
    }

    public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken = default)
    {
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();

        // Returns null, without saving, when no non-deleted user matches the type and key.
        if (user is null) return null;

        var deactivatedUser = user.Deactivate();

        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
}
