/*
 * Builds absolute API URLs from the current request. Each path is added to the request's scheme,
 * host and port and then its path base, so the links follow the host and mount point the client
 * used. Timeline URLs escape the id, and the activities and activity-updates URLs extend the
 * single-timeline URL.
 */
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Links
{
    public interface IUris
    {
        string Token();

        string Timelines();

        string Timeline(string timelineId);

        string Activities(string timelineId);

        string ActivityUpdates(string timelineId);

        string Environment(string environmentId);

        string TagCombinationList();

        string ClientSettings();
    }

    public class Uris : IUris
    {
        public const string TokenPath = "/api/token";

        private readonly IWebRequest _webRequest;

        public Uris(IWebRequest webRequest)
        {
            _webRequest = webRequest;
        }

        public string Token() => Create(TokenPath);

        public string Timelines() => Create("/api/timelines");

        /// <summary>
        /// EscapeDataString turns an id such as "a/b" into "a%2Fb", so the id stays one path
        /// segment.
        /// </summary>
        public string Timeline(string timelineId) => Create("/api/timelines/" + System.Uri.EscapeDataString(timelineId));

        public string Activities(string timelineId) => Timeline(timelineId) + "/activities";

        public string ActivityUpdates(string timelineId) => Timeline(timelineId) + "/activityUpdates";

        public string Environment(string environmentId) => Create("/api/environments/" + System.Uri.EscapeDataString(environmentId));

        public string TagCombinationList() => Create("/api/tagCombinationList");

        public string ClientSettings() => Create("/api/clientsettings");

        private string Create(string path) => _webRequest.Url.GetLeftPart(System.UriPartial.Authority) + _webRequest.PathBase + path;
    }
}
