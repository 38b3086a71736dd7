/*
 * Base for the fields of a connection form. Each field has a name, a label, and an optional name
 * and value of another field that it depends on.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public abstract class ConnectionField
{
    protected ConnectionField(string name, string label, string dependsOn, object dependsOnValue)
    {
        Name = name;
        Label = label;
        DependsOn = dependsOn;
        DependsOnValue = dependsOnValue;
    }

    /// <summary>
    /// This is the runtime class name, e.g. "ConnectionRadio" for a radio field, so subclasses need
    /// not set it.
    /// </summary>
    public string Type => GetType().Name;
    public string Name { get; }
    public string Label { get; }
    public string DependsOn { get; }
    public object DependsOnValue { get; }
}
