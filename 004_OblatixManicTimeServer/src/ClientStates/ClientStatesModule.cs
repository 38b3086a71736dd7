/*
 * Registers ClientStateContainer as one shared instance and ClientStateControllerHelper as one
 * instance per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Api;

namespace Oblatix.ManicTime.Server.ClientStates
{
	public class ClientStatesModule : Module
	{
		protected override void Load( ContainerBuilder builder )
		{
			builder.RegisterType<ClientStateContainer>().SingleInstance();
			builder.RegisterType<ClientStateControllerHelper>().InstancePerLifetimeScope();
		}
	}
}
