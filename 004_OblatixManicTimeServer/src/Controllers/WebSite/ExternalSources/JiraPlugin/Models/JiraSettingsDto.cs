/*
 * The project and issue status lists kept under the jira.settings key.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class JiraSettingsDto
    {
        public JiraList<JiraProjectDto> Projects { get; set; }

        public JiraList<JiraIssueStatusesDto> IssueStatuses { get; set; }
    }
}
