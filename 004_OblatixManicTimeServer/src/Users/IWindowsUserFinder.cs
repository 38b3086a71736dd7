using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>Finds Windows and Active Directory accounts (Windows only).</summary>
    public interface IWindowsUserFinder
    {
        /// <summary>The account of a name (DOMAIN\name, name@domain, or a name of this machine's domain), or null.</summary>
        WindowsUser? Find(string username);

        WindowsUser? FindBySecurityId(string securityIdentifier);

        Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken);
    }
}
