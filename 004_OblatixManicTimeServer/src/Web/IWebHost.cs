using System;
using System.Collections.Generic;
using System.Reflection;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost : IDisposable
{
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles)
        where TStartup : class;

    bool Start();

    void Stop();
}

/// <summary>Whether this user may listen on the configured address (http.sys URL reservation).</summary>
public enum HttpConfigurationState
{
    Registered,
    NotRegistered,
    Conflict,
}
