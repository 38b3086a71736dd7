/*
 * Settings entry for one Jira issue status, with its id and name.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class JiraIssueStatusesDto
    {
        public string Id { get; set; }

        public string StatusName { get; set; }
    }
}
