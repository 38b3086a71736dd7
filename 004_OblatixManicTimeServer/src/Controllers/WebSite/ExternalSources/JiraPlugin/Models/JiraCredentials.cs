/*
 * Stored Jira tokens and cloud id. ExpiresAt is an absolute time, computed from expires_in when
 * the credentials are saved.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models
{
    public class JiraCredentials
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTimeOffset ExpiresAt { get; set; }

        public string CloudId { get; set; }
    }
}
