using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailUrlBuilder
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly WebHostConfiguration _webHostConfiguration;

        public MailUrlBuilder(GlobalAppSettings globalAppSettings, WebHostConfiguration webHostConfiguration)
        {
            _globalAppSettings = globalAppSettings;
            _webHostConfiguration = webHostConfiguration;
        }

        public string GetSetPasswordUrl(string secret, int setPasswordType = 0) =>
            $"{GetServerUrl()}/setPassword/{secret}?type={setPasswordType}";

        /// <summary>
        /// The configured server URL wins over the web host URL. A trailing slash is trimmed, so
        /// appended paths get exactly one slash.
        /// </summary>
        public string GetServerUrl() => (_globalAppSettings.GetSnapshotForGlobalScope().GetActualServerUrl() ?? _webHostConfiguration.Url).TrimEnd('/');
    }
}
