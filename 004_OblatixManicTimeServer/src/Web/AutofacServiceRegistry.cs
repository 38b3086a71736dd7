/*
 * Adds registrations at run time to the lifetime scope this registry was created with, giving each
 * type property injection and one instance per lifetime scope.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Ioc.Autofac;

namespace Oblatix.ManicTime.Server.Web;

public class AutofacServiceRegistry : IServiceRegistry
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly HashSet<Type> _registeredScopeTypes = new HashSet<Type>();

    public AutofacServiceRegistry(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public void RegisterScope<TService>()
    {
        RegisterScope(typeof (TService));
    }

    public void RegisterScope(Type serviceType)
    {
        // HashSet.Add returns false for a type already seen, so each type is registered at most
        // once per registry object.
        if (!_registeredScopeTypes.Add(serviceType))
        {
            return;
        }
        var builder = new ContainerBuilder();
        builder.RegisterType(serviceType).PropertiesAutowired().InstancePerLifetimeScope();
        builder.UpdateRegistry(_lifetimeScope.ComponentRegistry);
    }
}
