namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>A Jira issue status (<c>rest/api/3/status</c>).</summary>
    public class IssueStatus
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
