using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Resources
{
    /// <summary>A link of a v2 resource: its relation ("self", "manictime/...") and address.</summary>
    public class Link
    {
        public Link(string rel, string href)
        {
            Rel = rel;
            Href = href;
        }

        public string Rel { get; }

        public string Href { get; }
    }

    /// <summary>What <c>GET api</c> answers a v2 client: where its timelines are and where it gets a token.</summary>
    public class HomeResource
    {
        public Link[] Links { get; set; }

        public static HomeResource Create(IUris uris) => new HomeResource
        {
            Links = new[]
            {
                new Link("manictime/timelines", uris.Timelines()),
                new Link("manictime/token", uris.Token()),
            }
        };
    }
}
