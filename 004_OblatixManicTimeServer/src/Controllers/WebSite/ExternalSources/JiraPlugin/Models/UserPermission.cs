/*
 * One entry of the mypermissions answer: a key and whether the permission is held.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class UserPermission
    {
        public string Key { get; set; }

        public bool HavePermission { get; set; }
    }
}
