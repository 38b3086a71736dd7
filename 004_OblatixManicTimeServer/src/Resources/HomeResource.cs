/*
 * Entry-point resource that lists links, each a relation name and a URL.
 */
using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Resources
{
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

    public class HomeResource
    {
        public Link[] Links { get; set; }

        /// <summary>
        /// Fills in the timelines and token links from IUris, so both URLs use the host and path
        /// base of the current request.
        /// </summary>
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
