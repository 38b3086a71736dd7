using System;

namespace Oblatix.ManicTime.Server.Web;

public interface IServiceRegistry
{
    /// <summary>Registers the type as one instance for each lifetime scope, unless it is registered already.</summary>
    void RegisterScope<TService>();

    void RegisterScope(Type serviceType);
}
