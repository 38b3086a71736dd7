using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>A list of the Jira settings that an array converts to; the saved items grow with those that Jira adds.</summary>
    public class JiraList<T> : List<T>
    {
        public JiraList()
        {
        }

        public JiraList(IEnumerable<T> items)
            : base(items)
        {
        }

        public static implicit operator JiraList<T>(T[] items) => new JiraList<T>(items);
    }
}
