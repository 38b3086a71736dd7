/*
 * Maps enabled plugin ids, case-insensitively, to their wwwroot folders. The map is built on the
 * first GetRoot call and is never refreshed after that. Unknown or non-enabled ids return null,
 * and duplicate ids make the build throw.
 */
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginStaticFileRootProvider
{
    private readonly Lazy<Dictionary<string, string>> _roots;

    public PluginStaticFileRootProvider(PluginManager pluginManager)
    {
        _roots = new Lazy<Dictionary<string, string>>(() => pluginManager.GetInstalledPlugins().Where(a => a.State == PluginState.Enabled).ToDictionary(a => a.Spec.Id, a => Path.Combine(a.RootDir, "wwwroot"), StringComparer.OrdinalIgnoreCase));
    }

    public string GetRoot(string pluginId) => _roots.Value.GetValueOrDefault(pluginId);
}
