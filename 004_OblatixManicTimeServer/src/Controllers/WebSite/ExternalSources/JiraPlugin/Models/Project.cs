namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>A Jira project (<c>rest/api/3/project</c>); <see cref="CanBrowse"/>: the user has BROWSE_PROJECTS in it.</summary>
    public class Project
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public bool CanBrowse { get; set; }
    }
}
