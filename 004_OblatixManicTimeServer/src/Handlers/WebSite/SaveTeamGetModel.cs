/*
 * Plain property bags with no behavior: one holds a name plus two string arrays of users, the
 * other a team id, name and integer count.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    public class SaveTeamGetModel
    {
        public string Name { get; set; }
        public string[] AllUsers { get; set; }
        public string[] Users { get; set; }
    }

   public class TeamModel
    {
        public int TeamId { get; set; }

        public string Name { get; set; }

        public int Count { get; set; }
    }
}
