/*
 * Pairs a name with a number of days.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class UserNoOfDays
    {
        public string Name { get; set; }

        public int NoOfDays { get; set; }
    }
}
