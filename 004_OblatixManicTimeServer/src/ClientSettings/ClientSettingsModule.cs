/*
 * Autofac module that registers ClientSettingsCache as one shared instance for the whole
 * container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ClientSettings
{
	public class ClientSettingsModule : Module
	{
		protected override void Load( ContainerBuilder builder )
		{
			builder.RegisterType<ClientSettingsCache>().SingleInstance();
		}
	}
}
