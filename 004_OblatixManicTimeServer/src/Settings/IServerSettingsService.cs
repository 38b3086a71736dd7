/*
 * Reads and stores the server's ServerSettings asynchronously; both calls take a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Settings
{
	public interface IServerSettingsService
	{
		Task<ServerSettings> GetAsync(CancellationToken cancellationToken);

		Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken);
	}
}
