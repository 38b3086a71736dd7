/*
 * Refreshes Active Directory names for a batch of users inside one profiling scope.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
            {
                // Users are handled one at a time in sequence; an exception from any user ends the
                // loop for the rest.
                foreach (var user in users)
                    await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
