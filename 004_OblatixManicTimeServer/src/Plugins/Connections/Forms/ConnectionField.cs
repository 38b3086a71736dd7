namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A field of a <see cref="ConnectionForm"/>; shown only while the field <see cref="DependsOn"/> has <see cref="DependsOnValue"/>.</summary>
public abstract class ConnectionField
{
    protected ConnectionField(string name, string label, string dependsOn, object dependsOnValue)
    {
        Name = name;
        Label = label;
        DependsOn = dependsOn;
        DependsOnValue = dependsOnValue;
    }

    /// <summary>The field's kind, as the class names it.</summary>
    public string Type => GetType().Name;
    public string Name { get; }
    public string Label { get; }
    public string DependsOn { get; }
    public object DependsOnValue { get; }
}
