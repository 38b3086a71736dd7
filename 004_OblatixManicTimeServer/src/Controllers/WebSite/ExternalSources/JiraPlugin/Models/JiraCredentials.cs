using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    /// <summary>A user's Jira Cloud sign-in: its tokens and the cloud (site) that the API calls go to.</summary>
    public class JiraCredentials
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTimeOffset ExpiresAt { get; set; }

        public string CloudId { get; set; }
    }
}
