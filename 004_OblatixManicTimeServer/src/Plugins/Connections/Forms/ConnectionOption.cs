/*
 * A label and value pair that radio and multi-select fields offer. The value may be of any type.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public class ConnectionOption
{
    public ConnectionOption(string label, object value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public object Value { get; }
}
