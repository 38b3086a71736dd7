using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Settings
{
	/// <summary>The legacy server settings document, kept until its values are migrated to the global settings.</summary>
	public interface IServerSettingsService
	{
		Task<ServerSettings> GetAsync(CancellationToken cancellationToken);

		Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken);
	}
}
