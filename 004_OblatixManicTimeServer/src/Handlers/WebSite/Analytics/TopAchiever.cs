/*
 * Pairs a name with an optional value for a top-ranking list.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class TopAchiever
    {
        public string Name { get; set; }

        public long? Value { get; set; }
    }
}
