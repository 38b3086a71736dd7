using System;
using System.Collections.Generic;
using System.Reflection;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// A disposable host. Initialize takes the startup type plus extra controller assemblies and
/// configuration files. Start reports its outcome as a bool.
/// </summary>
public interface IWebHost : IDisposable
{
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles)
        where TStartup : class;

    bool Start();

    void Stop();
}

public enum HttpConfigurationState
{
    Registered,
    NotRegistered,
    Conflict,
}
