namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

public enum PluginState
{
	/// <summary>In place, not switched on.</summary>
	Installed,
	Enabled,
}

/// <summary>What identifies a plug-in: its id is the name of its folder.</summary>
public record PluginSpec(string Id);

/// <summary>A plug-in in its folder (<see cref="RootDir"/>, with its <c>wwwroot</c> and <c>Translations</c>).</summary>
public record InstalledPlugin(PluginSpec Spec, string RootDir, PluginState State);

/// <summary>The installed plug-ins: each is a folder under the <c>Plugins</c> folder beside the program; nothing switches one off yet.</summary>
public class PluginManager
{
	public static string PluginsDir => Path.Combine(Paths.ApplicationDir, "Plugins");

	public InstalledPlugin[] GetInstalledPlugins() =>
		Directory.Exists(PluginsDir)
			? Directory.GetDirectories(PluginsDir).Order(StringComparer.OrdinalIgnoreCase)
				.Select(a => new InstalledPlugin(new PluginSpec(Path.GetFileName(a)), a, PluginState.Enabled)).ToArray()
			: Array.Empty<InstalledPlugin>();
}
