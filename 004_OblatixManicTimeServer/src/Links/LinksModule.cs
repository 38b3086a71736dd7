/*
 * Registers Uris as IUris once per lifetime scope, so each scope builds its own instance from the
 * IWebRequest resolved there.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Links
{
    public class LinksModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Uris>().As<IUris>().InstancePerLifetimeScope();
        }
    }
}
