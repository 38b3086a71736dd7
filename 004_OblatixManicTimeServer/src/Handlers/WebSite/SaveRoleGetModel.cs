/*
 * Carries a role name, the full user list and the selected users.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    public class SaveRoleGetModel
    {
        public string Name { get; set; }
        public string[] AllUsers { get; set; }
        public string[] Users { get; set; }
    }
}
