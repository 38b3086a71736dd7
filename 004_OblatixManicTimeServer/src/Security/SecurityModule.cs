/*
 * Registers the security services with Autofac. The authorizer, the resource service and the team
 * name provider live for each lifetime scope. The authorizer cache, the role and team databases,
 * and the token, hashing, password-validation and cookie services are single instances. The cache
 * and the databases are also exposed under their shared interfaces so code that takes every
 * implementation finds them. ManicTimeSecurity and WindowsSecurity use Autofac's default lifetime
 * of one instance per resolve.
 */
using Autofac;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Security
{
    public class SecurityModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Authorizer>().As<IAuthorizer>().InstancePerLifetimeScope();
            builder.RegisterType<AuthorizerCache>().AsSelf().As<ICacheThingsAsync>().SingleInstance();
            builder.RegisterType<ServerRoleDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
            builder.RegisterType<ResourceService>().InstancePerLifetimeScope();
            // Roles are given on the server and on teams.
            builder.RegisterType<TeamDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
            // Registered as an IResourceNameProvider, so ResourceService can choose it by its
            // attribute.
            builder.RegisterType<TeamResourceNameProvider>().As<IResourceNameProvider>().InstancePerLifetimeScope();
            builder.RegisterType<TokenGenerator>().SingleInstance();
            builder.RegisterType<PasswordHasher>().SingleInstance();
            builder.RegisterType<PasswordValidator>().SingleInstance();
            builder.RegisterType<ManicTimeSecurity>();
            builder.RegisterType<WindowsSecurity>();
            builder.RegisterType<CookieValidator>().SingleInstance();
        }
    }
}
