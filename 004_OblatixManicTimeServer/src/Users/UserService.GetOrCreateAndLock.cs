/*
 * Finds users by type and key among records not marked deleted, creates or renames them as needed,
 * and locks a user with a secret. GetOrCreateUserAsync holds a lock keyed by the formatted type
 * and key across its lookup and save. GetOrCreateUsersAsync calls it once per source.
 * LockUserAsync reads and saves through the same user database without taking that lock.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}"))
            using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
            {
                var query = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                // SingleOrDefault returns null when no record matches and throws if more than one
                // non-deleted record shares this type and key.
                var user = users.SingleOrDefault();

                if (user is null)
                {
                    // The exact type is compared, so a subclass of ManicTimeUser would not take
                    // this branch. A missing ManicTimeUser is never created here; the caller gets
                    // UserNotFoundException instead.
                    if (userSource.GetType() == typeof(ManicTimeUser))
                    {
                        throw new UserNotFoundException();
                    }

                    using (Profiler.Task("CreateUser"))
                    {
                        // Details get a ten-second timeout, and a null result leaves the new
                        // user's name empty.
                        var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                        user = ServerUser.CreateNew(
                            userSource.UserType,
                            userSource.UserKey,
                            username: userSource.Username ?? "",
                            name: userDetails?.Name ?? "",
                            phone: null,
                            email: null,
                            avatarUrl: null,
                            lockSecretHash: null,
                            verificationLevel: null,
                            attributes: null
                        );

                        // The instance returned by the database replaces the one built in memory,
                        // so the caller sees the stored record.
                        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                    }

                    // The second argument is false on this creation path and true below, where the
                    // record already existed.
                    return new GetOrCreateUserResult(user, false);
                }

                // A null source username counts as an empty string, the same way it is stored on
                // creation. For example, a stored "" and a null source username cause no save.
                if (user.Username != (userSource.Username ?? ""))
                {
                    user = await _userDatabase.SaveAsync
                    (
                        user.Update
                        (
                            username: userSource.Username ?? "",
                            name: user.Name,
                            userKey: user.UserKey
                        ),
                        cancellationToken
                    ).ConfigureAwait(false);
                }

                return new GetOrCreateUserResult(user, true);
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUsersAsync)}"))
            {
                var result = new List<ServerUser>();

                foreach (var userSource in userSources)
                {
                    // Sources are awaited one after another, so results keep the input order. A
                    // repeated source yields the same stored user twice, and an exception stops
                    // the loop.
                    var row = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                    result.Add(row.ServerUser);
                }

                return result.ToArray();
            }
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(LockUserAsync)}"))
            {
                // The direct cast throws InvalidCastException for any source that is not a
                // ManicTimeUser.
                var manicTimeUser = (ManicTimeUser)user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                {
                    throw new ArgumentException($"LockUser arguments are missing.");
                }

                var query = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

                var row = users.SingleOrDefault();
                if(row is null)
                {
                    // When no record matches, nothing is saved and the caller gets null.
                    return null;
                }

                var locked = row.Lock(manicTimeUser.LockSecret.AsLockSecret());
                return await _userDatabase.SaveAsync(locked, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
