using System;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Registration by type argument or by a runtime Type. The two overloads take the same kind of
/// input.
/// </summary>
public interface IServiceRegistry
{
    void RegisterScope<TService>();

    void RegisterScope(Type serviceType);
}
