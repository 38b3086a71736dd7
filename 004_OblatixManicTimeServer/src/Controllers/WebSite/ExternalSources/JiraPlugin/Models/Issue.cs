/*
 * Jira issue as read from search results, which carry only its key.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class Issue
    {
        public string Key { get; set; }
    }
}
