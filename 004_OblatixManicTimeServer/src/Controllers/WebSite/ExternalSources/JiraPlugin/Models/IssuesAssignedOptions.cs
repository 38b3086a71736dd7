namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>Which issues a search finds: all of them, or those assigned to the user.</summary>
    public enum IssuesAssignedOptions
    {
        All,
        ToMe,
    }
}
