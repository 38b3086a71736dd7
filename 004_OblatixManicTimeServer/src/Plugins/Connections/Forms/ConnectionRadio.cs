/*
 * Radio field with its options and current value. Unlike the base class, the dependency arguments
 * come last and default to null.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public class ConnectionRadio : ConnectionField
{
    public ConnectionRadio(string name, string label, ConnectionOption[] options, object value, string dependsOn = null, object dependsOnValue = null)
        : base(name, label, dependsOn, dependsOnValue)
    {
        Options = options;
        Value = value;
    }

    public ConnectionOption[] Options { get; }
    public object Value { get; }
}
