namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    /// <summary>A user and its number of days of a kind (late arrivals, early leaves, short days).</summary>
    public class UserNoOfDays
    {
        public string Name { get; set; }

        public int NoOfDays { get; set; }
    }
}
