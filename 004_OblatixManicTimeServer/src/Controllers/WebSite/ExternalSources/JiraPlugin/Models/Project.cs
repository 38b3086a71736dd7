/*
 * Jira project record: id, key, name and a CanBrowse flag.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class Project
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public bool CanBrowse { get; set; }
    }
}
