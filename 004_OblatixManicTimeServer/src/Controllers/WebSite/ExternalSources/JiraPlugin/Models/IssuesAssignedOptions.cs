/*
 * Whether to take all issues or only those assigned to the user.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public enum IssuesAssignedOptions
    {
        All,
        ToMe,
    }
}
