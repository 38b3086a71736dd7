/*
 * A text field that also carries a list of values and a help text. Its inherited Value is always
 * null, because no value is passed to the base.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public class ConnectionLabelsField : ConnectionTextField
{
    public ConnectionLabelsField(string name, string label, string dependsOn, object dependsOnValue, string[] values, string help)
        : base(name, label, dependsOn, dependsOnValue)
    {
        Values = values;
        Help = help;
    }

    public string[] Values { get; }
    public string Help { get; }
}
