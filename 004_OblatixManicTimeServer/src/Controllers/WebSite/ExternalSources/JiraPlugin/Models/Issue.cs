namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>A Jira issue found by a search (<c>rest/api/3/search</c>).</summary>
    public class Issue
    {
        public string Key { get; set; }
    }
}
