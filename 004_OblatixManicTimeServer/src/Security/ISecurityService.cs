/*
 * Contract for a security service that runs at startup and reports whether it started.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security
{
    public interface ISecurityService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);
    }
}
