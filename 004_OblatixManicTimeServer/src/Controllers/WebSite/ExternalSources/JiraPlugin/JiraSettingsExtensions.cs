/*
 * Typed accessors for the Jira entries in global app settings. The client id and secret are only
 * read here. The settings and the credentials can also be written with
 * UpdateOptions.SingleSignedInUser, or deleted.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin.Models;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.ExternalSources.JiraPlugin
{
    public static class JiraSettingsExtensions
    {
        public static string GetJiraClientId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("jira.clientId");

        public static string GetJiraClientSecret(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("jira.clientSecret");

        public static JiraSettingsDto GetJiraSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JiraSettingsDto>("jira.settings");

        public static void SetJiraSettings(this IGlobalAppSettingsUpdater updater, JiraSettingsDto value) =>
            updater.Update("jira.settings", value, UpdateOptions.SingleSignedInUser);

        public static JiraCredentials GetJiraCredentials(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JiraCredentials>("jira.credentials");

        public static void SetJiraCredentials(this IGlobalAppSettingsUpdater updater, JiraCredentials value) =>
            updater.Update("jira.credentials", value, UpdateOptions.SingleSignedInUser);

        /// <summary>
        /// Removes the settings and the credentials but leaves the client id and secret in place.
        /// </summary>
        public static void DeleteJira(this IGlobalAppSettingsUpdater updater)
        {
            updater.Delete("jira.settings");
            updater.Delete("jira.credentials");
        }
    }
}
