/*
 * Autofac module registering the user lookup, user database, user cache and users parsing
 * services, each as a single shared instance.
 */
using System.Security.Principal;
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Users
{
    public class UserSettingsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
            // One UserDatabase instance answers requests for both IUserDatabase and
            // IDocumentDatabase.
            builder.RegisterType<UserDatabase>().As<IUserDatabase>().As<IDocumentDatabase>().SingleInstance();
            builder.RegisterType<UserCache>().SingleInstance();
            builder.RegisterType<UsersParsingService>().SingleInstance();
        }
    }
}
