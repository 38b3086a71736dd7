namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    /// <summary>A role to edit: its name, the usernames of all users and those of its members.</summary>
    public class SaveRoleGetModel
    {
        public string Name { get; set; }
        public string[] AllUsers { get; set; }
        public string[] Users { get; set; }
    }
}
