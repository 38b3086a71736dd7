using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Screenshots
{
    public class ScreenshotsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ScreenshotsDatabase>()
                .AsSelf()
                .As<IDocumentDatabase>()
                .SingleInstance();
            
            builder.RegisterType<ScreenshotsDeleteService>().SingleInstance();

            builder.RegisterType<ScreenshotsDiagnosticsService>().InstancePerLifetimeScope();
            
            builder.RegisterType<ScreenshotUrlProvider>().As<IScreenshotUrlProvider>().SingleInstance();
        }
    }
}
