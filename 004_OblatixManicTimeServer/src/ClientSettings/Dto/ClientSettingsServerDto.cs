/*
 * Describes a client's connection to a server: its URL, credentials and tokens, sync and
 * tag-refresh intervals, extra request headers and which timelines to publish. A static factory
 * converts a legacy server settings object into this form.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsServerDto
    {
        public string Id { get; set; } // Used instead of the server ID
        public string Url { get; set; }
        public string AuthenticationType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int? SyncInterval { get; set; }
        public int? TagRefreshInterval { get; set; }
        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }

        public ClientSettingsServerTimelineDto[] Timelines { get; set; }
        public bool? PublishScreenshots { get; set; }

        /// <summary>
        /// These two underscore-named strings are not filled by CreateServerDtoFromLegacy, so they
        /// stay null after a legacy conversion.
        /// </summary>
        public string _overrideTimelines { get; set; }
        public string _overridePublishScreenshots { get; set; }
        public bool? AllowSyncPause { get; set; }

        /// <summary>
        /// Id and Url both come from the legacy URL. AuthenticationType is always "Windows", and
        /// both tokens are null. A publishInterval of 60 becomes null (60 → null, 30 → 30, null →
        /// null). A timeline whose home equals DefaultHome gets a null Home (TimelineHome "device"
        /// → null, "/x" stays "/x"). If PublishedTimelines is null, Timelines is null as well.
        /// </summary>
        public static ClientSettingsServerDto CreateServerDtoFromLegacy(ManicTimeSettingsServer server, int? publishInterval)
        {
            var id = server.Url;

            var settings = new ClientSettingsServerDto
            {
                Id = id,
                Url = server.Url,
                AuthenticationType = "Windows",
                Username = server.Username,
                Password = server.Password,
                AccessToken = null,
                RefreshToken = null,

                SyncInterval = publishInterval == 60 ? null : publishInterval,     // Matches the client, 60 is Default.
                TagRefreshInterval = null,         // No existing UI
                DefaultRequestHeaders = null,      // No existing UI
                Timelines = server.PublishedTimelines?.Select(a => new ClientSettingsServerTimelineDto
                {
                    SchemaName = a.TimelineType,
                    Home = a.TimelineHome == ClientSettingsServerTimelineDto.DefaultHome ? null : a.TimelineHome,
                }).ToArray(),
                PublishScreenshots = server.PublishScreenshots,
                // AllowSyncPause - does not exist in the old settings.
            };

            return settings;
        }
    }
}
