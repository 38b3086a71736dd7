/*
 * Collects assemblies, Autofac modules and prebuilt instances through chained With calls; nothing
 * reaches Autofac until Configure builds a container from them. Configure then returns a service
 * locator resolved from that container, and each call builds a new container from the same lists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Module = Autofac.Module;

namespace Oblatix.ManicTime.Server.Web;

public class AutofacConfigurator
{
    private readonly List<Assembly> _assemblies = new List<Assembly>();
    private readonly List<Module> _modules = new List<Module>();
    /// <summary>
    /// Keyed by the instance itself, so repeated WithInstance calls for one object add service
    /// types to its list instead of registering it twice.
    /// </summary>
    private readonly Dictionary<object, List<Type>> _instances = new Dictionary<object, List<Type>>();

    public AutofacConfigurator WithAssembly(Assembly assembly)
    {
        if (_assemblies.Contains(assembly))
        {
            throw new InvalidOperationException(string.Format("Assembly {0} already added.", assembly));
        }
        _assemblies.Add(assembly);
        return this;
    }

    public AutofacConfigurator WithModule(Module module)
    {
        _modules.Add(module);
        return this;
    }

    public AutofacConfigurator WithInstance(object instance)
    {
        return WithInstance(instance, new Type[] {instance.GetType()});
    }

    public AutofacConfigurator WithInstance<TService>(object instance)
    {
        return WithInstance(instance, typeof (TService));
    }

    public AutofacConfigurator WithInstance(object instance, params Type[] serviceTypes)
    {
        if (instance == null)
        {
            throw new ArgumentNullException("instance");
        }
        List<Type> types;
        if (!_instances.TryGetValue(instance, out types))
        {
            types = new List<Type>();
            _instances.Add(instance, types);
        }
        types.AddRange(serviceTypes);
        return this;
    }

    public IServiceLocator Configure()
    {
        var builder = new ContainerBuilder();

        // Per lifetime scope, so a locator resolved in a child scope wraps that scope's context
        // rather than the root.
        builder.Register(a=> new AutofacServiceLocator(a.Resolve<IComponentContext>())).As<IServiceLocator>().InstancePerLifetimeScope();

        _instances.Each(a=> builder.RegisterInstance(a.Key).As(a.Value.ToArray()));

        _assemblies.Each(a=> builder.RegisterAssemblyModules(a));

        _modules.Each(a=> builder.RegisterModule(a));

        IContainer container = null;

        // The lambda captures the variable, not its current null, so resolving IContainer after
        // Build returns the built container.
        builder.Register(a=> container);

        container = builder.Build();

        return container.Resolve<IServiceLocator>();

    }
}
