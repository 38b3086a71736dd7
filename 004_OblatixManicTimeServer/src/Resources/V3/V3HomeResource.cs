/*
 * Defines the rel/href link pair that V3 resources carry, and the home resource, which holds only
 * a list of such links.
 */
namespace Oblatix.ManicTime.Server.Resources.V3
{
    public class V3Link
    {
        public V3Link(string rel, string href)
        {
            Rel = rel;
            Href = href;
        }

        public string Rel { get; }

        public string Href { get; }

        public static V3Link Create(string rel, string href) => new V3Link(rel, href);
    }

    public class V3HomeResource
    {
        public V3Link[] Links { get; set; }
    }
}
