namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>The Jira projects and issue statuses that a user shows (projects with <see cref="JiraProjectDto.IsSelected"/>, the statuses saved).</summary>
    public class JiraSettingsDto
    {
        public JiraList<JiraProjectDto> Projects { get; set; }

        public JiraList<JiraIssueStatusesDto> IssueStatuses { get; set; }
    }
}
