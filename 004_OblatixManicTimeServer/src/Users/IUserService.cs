using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>The server's users: sign-in, creation, passwords and their secrets, names from Active Directory.</summary>
    public interface IUserService
    {
        /// <summary>Whether the server's users are edited here (not only in a directory that it reads).</summary>
        bool CanEditUsers { get; }

        IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null,
            string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null);

        /// <summary>The user of the source, or null.</summary>
        Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default);

        /// <summary>The user of the source; one is created for a source other than a ManicTime user (those are created by <see cref="CreateUserAsync"/>).</summary>
        Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken = default);

        Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default);

        /// <summary>A new ManicTime user, named by its e-mail address, locked with the source's lock secret until it sets its password.</summary>
        Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken = default);

        Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default);

        /// <summary>Locks the user with the source's lock secret; null when there is no such user.</summary>
        Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

        /// <summary>Sets the password of a user locked with the source's lock secret; null when the secret does not match.</summary>
        Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

        /// <summary>Gives the user of the source's address a password reset secret; null for no such active user.</summary>
        Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

        /// <summary>Sets the password of a user with the source's reset secret; null when the secret does not match.</summary>
        Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

        /// <summary>Sets the password, token and cookie secret of the user, whatever its state.</summary>
        Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

        Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);

        /// <summary>Renames all but one of the users with the same username (in any case).</summary>
        Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken = default);

        Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken = default);

        Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default);

        /// <summary>Deletes the user with its leave types, timelines, role and team entries, leaves, screenshots and settings.</summary>
        Task DeleteAsync(int userId, CancellationToken cancellationToken = default);

        /// <summary>Drops the role and team entries and the leaves of the users marked as deleted.</summary>
        Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default);
    }
}
