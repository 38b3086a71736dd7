/*
 * Settings entry for a Jira project: id, key, name and a flag for whether it is selected.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class JiraProjectDto
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public string ProjectName { get; set; }

        public bool IsSelected { get; set; }
    }
}
