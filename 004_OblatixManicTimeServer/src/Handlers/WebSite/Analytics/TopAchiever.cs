namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    /// <summary>The user with the most (or least) of a value in a period (seconds, or a time of day in seconds).</summary>
    public class TopAchiever
    {
        public string Name { get; set; }

        public long? Value { get; set; }
    }
}
