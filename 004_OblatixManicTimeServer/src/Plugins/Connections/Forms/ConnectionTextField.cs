/*
 * Text field with an optional current value. The dependency arguments and the value all default to
 * null.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public class ConnectionTextField : ConnectionField
{
    public ConnectionTextField(string name, string label, string dependsOn = null, object dependsOnValue = null, string value = null)
        : base(name, label, dependsOn, dependsOnValue)
    {
        Value = value;
    }

    public string Value { get; }
}
