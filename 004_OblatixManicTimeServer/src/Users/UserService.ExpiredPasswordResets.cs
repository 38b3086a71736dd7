/*
 * Clears password-reset secrets that have no reset date or are more than a day old, saving each
 * affected user that is not marked as deleted.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (var log = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                // Age uses local time and a strict comparison: a reset issued 30 hours ago (1.25
                // days) is removed, but one exactly 24 hours old is kept.
                var allUsersWithSecrets = ( await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken).ConfigureAwait(false)).Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1));
                foreach (var user in allUsersWithSecrets)
                {
                    // Saves run one at a time, so a failure or cancellation partway leaves earlier
                    // users already cleared.
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
