using Autofac;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Mailer>().InstancePerLifetimeScope();
            // MailTemplateViewModelInstanceBuilder (for the report mails of Mailer.Reports.cs) is registered here when it exists.
            builder.RegisterType<MailUrlBuilder>().SingleInstance();
            builder.RegisterType<RazorViewToStringRenderer>().InstancePerLifetimeScope();
        }
    }
}
