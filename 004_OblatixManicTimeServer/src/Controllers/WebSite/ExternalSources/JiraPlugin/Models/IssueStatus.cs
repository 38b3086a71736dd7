/*
 * Jira issue status as deserialized from the API, with id and name.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class IssueStatus
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
