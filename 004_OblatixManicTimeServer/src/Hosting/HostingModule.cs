/*
 * Registers the web host as one shared instance, and the request wrapper once per lifetime scope,
 * each exposed through its web interface.
 */
using Autofac;
using Oblatix.ManicTime.Server.Web;
using AutofacModule = Autofac.Module;

namespace Oblatix.ManicTime.Server.Hosting;

public class HostingModule : AutofacModule
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<AspNetWebListenerWebHost>().As<IWebHost>().SingleInstance();
		builder.RegisterType<AspNetWebRequest>().As<IWebRequest>().InstancePerLifetimeScope();
	}
}
