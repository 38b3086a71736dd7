/*
 * Describes a connection form: header and footer text, its fields, and optional actions, which
 * stay null when none are given.
 */
namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

public class ConnectionForm
{
    public ConnectionForm(string header, string footer, ConnectionField[] fields, ConnectionAction[] actions = null)
    {
        Header = header;
        Footer = footer;
        Fields = fields;
        Actions = actions;
    }

    public string Header { get; }
    public string Footer { get; }
    public ConnectionField[] Fields { get; }
    public ConnectionAction[] Actions { get; }
}
