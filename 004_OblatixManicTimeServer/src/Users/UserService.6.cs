using Oblatix.ManicTime.Server.Localization;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Shared.Commands;
using Oblatix.ManicTime.Shared.Nodes;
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
        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using (var log = Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
            {
                var allDeletedUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, cancellationToken).ConfigureAwait(false);
                foreach (var deletedUser in allDeletedUsers)
                {
                    await RemoveAllUserReferencesAsync(deletedUser.UserId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (var log = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                var allUsersWithSecrets = ( await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken).ConfigureAwait(false)).Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1));
                foreach (var user in allUsersWithSecrets)
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
