using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin
{
    public class JiraModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<JiraHttpClient>().SingleInstance();
            builder.RegisterType<JiraDataProvider>().SingleInstance();
            // Reads the settings of the request's scope (the signed-in user).
            builder.RegisterType<JiraAuthentication>().SingleInstance();
        }
    }
}
