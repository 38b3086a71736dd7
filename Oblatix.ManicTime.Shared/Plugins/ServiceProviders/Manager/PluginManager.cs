namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

public enum PluginState
{
	Installed,
	Enabled,
}

public record PluginSpec(string Id);

public record InstalledPlugin(PluginSpec Spec, string RootDir, PluginState State);

// Each folder under Plugins beside the program is a plug-in; nothing switches one off yet.
public class PluginManager
{
	public static string PluginsDir => Path.Combine(Paths.ApplicationDir, "Plugins");

	public InstalledPlugin[] GetInstalledPlugins() =>
		Directory.Exists(PluginsDir)
			? Directory.GetDirectories(PluginsDir).Order(StringComparer.OrdinalIgnoreCase)
				.Select(a => new InstalledPlugin(new PluginSpec(Path.GetFileName(a)), a, PluginState.Enabled)).ToArray()
			: Array.Empty<InstalledPlugin>();
}
