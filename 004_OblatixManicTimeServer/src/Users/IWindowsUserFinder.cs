/*
 * Finds Windows users by account name or security identifier, with nullable results, and fetches
 * display names asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public interface IWindowsUserFinder
    {
        WindowsUser? Find(string username);

        WindowsUser? FindBySecurityId(string securityIdentifier);

        Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken);
    }
}
