/*
 * Multi-select form field holding the offered options and the selected entries. The selected
 * entries are strings, while option values may be of any type. IfEmptyText defaults to null.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public class ConnectionMultiSelect : ConnectionField
{
    public ConnectionMultiSelect(string name, string label, string dependsOn, object dependsOnValue, ConnectionOption[] pluginAppOptions,
        string[] selectedOptions, string ifEmptyText = null)
        : base(name, label, dependsOn, dependsOnValue)
    {
        PluginAppOptions = pluginAppOptions;
        SelectedOptions = selectedOptions;
        IfEmptyText = ifEmptyText;
    }

    public ConnectionOption[] PluginAppOptions { get; }
    public string[] SelectedOptions { get; }
    public string IfEmptyText { get; }
}
