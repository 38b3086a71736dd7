/*
 * Message wrapping a ServerSettings instance that is set once at construction.
 */
namespace Oblatix.ManicTime.Server.Settings
{
	public class ServerSettingsChanged
	{
		public ServerSettings ServerSettings { get; }

		public ServerSettingsChanged(ServerSettings serverSettings)
		{
			ServerSettings = serverSettings;
		}

	}
}
