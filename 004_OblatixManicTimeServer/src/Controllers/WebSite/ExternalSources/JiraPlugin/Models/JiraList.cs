/*
 * List type that an array converts to implicitly; the conversion copies the array's items into a
 * new list.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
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
