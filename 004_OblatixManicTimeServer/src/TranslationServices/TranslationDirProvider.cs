/*
 * Lists the directories to search for translation files: the Translations subfolder of each
 * enabled plugin that exists on disk, followed by the main translations directory. The main
 * directory comes from the settings path when one is set, otherwise from the application
 * directory, and is resolved once on first use, so later settings changes do not move it.
 */
using System;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public class TranslationDirProvider : ITranslationDirProvider
    {
        private readonly PluginManager _pluginManager;
        private readonly Lazy<string> _dir;

        public TranslationDirProvider(GlobalAppSettings appSettings,
            PluginManager pluginManager)
        {
            _pluginManager = pluginManager;
            _dir = new Lazy<string>(() =>
                appSettings.GetSnapshot().GetTranslationsPath() ?? Path.Combine(Paths.ApplicationDir, "Translations"));
        }

        public string[] GetDirs()
        {
            return _pluginManager.GetInstalledPlugins()
                .Where(a => a.State == PluginState.Enabled)
                .Select(a => Path.Combine(a.RootDir, "Translations"))
                .Where(Directory.Exists)
                .Append(_dir.Value)
                .ToArray();
        }
    }
}
