using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>The addresses of the web application that mails (and the console) give to users.</summary>
    public class MailUrlBuilder
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly WebHostConfiguration _webHostConfiguration;

        public MailUrlBuilder(GlobalAppSettings globalAppSettings, WebHostConfiguration webHostConfiguration)
        {
            _globalAppSettings = globalAppSettings;
            _webHostConfiguration = webHostConfiguration;
        }

        /// <summary>
        /// The page where a user sets its password with the secret: <paramref name="setPasswordType"/> 0 for a lock secret
        /// (activation, or a reset that an administrator asked for), 1 for the reset secret of a forgotten password.
        /// </summary>
        public string GetSetPasswordUrl(string secret, int setPasswordType = 0) =>
            $"{GetServerUrl()}/setPassword/{secret}?type={setPasswordType}";

        /// <summary>The web application's address (for the test mail).</summary>
        public string GetServerUrlAsync() => GetServerUrl();

        /// <summary>The setting web.serverUrl, else the address that the server listens on.</summary>
        private string GetServerUrl() => (_globalAppSettings.GetSnapshotForGlobalScope().GetActualServerUrl() ?? _webHostConfiguration.Url).TrimEnd('/');
    }
}
