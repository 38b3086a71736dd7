namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>One permission of the user's permissions in a project (<c>rest/api/3/mypermissions</c>).</summary>
    public class UserPermission
    {
        public string Key { get; set; }

        public bool HavePermission { get; set; }
    }
}
