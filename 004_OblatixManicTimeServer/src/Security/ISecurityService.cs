using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>Makes sure that the server has an administrator, by the way its users sign in (ManicTime or Windows).</summary>
    public interface ISecurityService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);
    }
}
