/*
 * Holds the legacy server section and converts it in both directions with ManicTimeSettingsServer.
 * CreateServerDtoFromLegacy builds this shape from a stored server. It turns the Tags word
 * (display, highlight, allowOnly) into an approve-tags word (none, warn, strict) through
 * ApprovedTagTypeMapper and the static map. CreateManicTimeSettingsServerFromJsonServer goes back
 * using the same three pairs written inline. In both directions an unrecognised value becomes
 * null, so a round trip drops it.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class SettingsServer
    {
        /// <summary>
        /// Pairs each enum value with its lowercase JSON word; looking up by the enum returns the
        /// word, so Warn gives warn.
        /// </summary>
        public static readonly BiDictionary<string, ApproveServerTagsType> ApproveServerTagsTypeMap;

        static SettingsServer()
        {
            ApproveServerTagsTypeMap = new BiDictionary<string, ApproveServerTagsType>();
            ApproveServerTagsTypeMap.Add("none", ApproveServerTagsType.None);
            ApproveServerTagsTypeMap.Add("warn", ApproveServerTagsType.Warn);
            ApproveServerTagsTypeMap.Add("strict", ApproveServerTagsType.Strict);
        }

        public string Id { get; set; }

        public string Url { get; set; }

        public string AuthenticationType { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public int? SyncInterval { get; set; }

        public int? TagRefreshInterval { get; set; }

        public string ApproveTagsType { get; set; }

        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }

        public SettingsServerTimelineDto[] Timelines { get; set; }

        public bool PublishScreenshots { get; set; }

        /// <summary>
        /// Id and Url both take the server URL, and authentication is fixed to Windows. Tokens,
        /// headers and the tag refresh interval stay null. A publish interval of null or 60 becomes
        /// null, so 30 stays 30 while 60 is dropped.
        /// </summary>
        public static SettingsServer CreateServerDtoFromLegacy(
            ManicTimeSettingsServer server, int? publishInterval)
        {
            // Each published timeline goes through SettingsServerTimeline, which turns a null home
            // into device. The DTO then turns an exact device home back into null.
            return new SettingsServer()
            {
                Id = server.Url,
                Url = server.Url,
                AuthenticationType = "Windows",
                Username = server.Username,
                Password = server.Password,
                AccessToken = null,
                RefreshToken = null,
                SyncInterval = publishInterval != null && publishInterval != 60 ? publishInterval : null,
                TagRefreshInterval = null,
                ApproveTagsType = ApprovedTagTypeMapper(server.Tags),
                DefaultRequestHeaders = null,
                Timelines = server.PublishedTimelines?.Select(a =>
                        SettingsServerTimelineDto.Create(new SettingsServerTimeline(a.TimelineType, a.TimelineHome)))
                    .ToArray(),
                PublishScreenshots = server.PublishScreenshots
            };
        }

        /// <summary>
        /// Matching ignores case: Display gives none, HIGHLIGHT gives warn and allowonly gives
        /// strict; null or any other word gives null.
        /// </summary>
        public static string ApprovedTagTypeMapper(string tag)
        {
            if (tag == null)
            {
                return null;
            }

            ApproveServerTagsType? approveServerTagsType = null;
            if (tag.EqualsIgnoringCase("display"))
            {
                approveServerTagsType = ApproveServerTagsType.None;
            }
            else if (tag.EqualsIgnoringCase("highlight"))
            {
                approveServerTagsType = ApproveServerTagsType.Warn;
            }
            else if (tag.EqualsIgnoringCase("allowOnly"))
            {
                approveServerTagsType = ApproveServerTagsType.Strict;
            }

            if (approveServerTagsType != null)
            {
                return ApproveServerTagsTypeMap.GetBySecondOrDefault(approveServerTagsType.Value);
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing section, which is why JsonDeploymentFile can end up with a
        /// single null server entry.
        /// </summary>
        public static ManicTimeSettingsServer CreateManicTimeSettingsServerFromJsonServer(SettingsServer server)
        {
            if (server == null)
            {
                return null;
            }

            string tag = null;
            // Comparisons ignore case, so Warn and WARN both become highlight; any value other
            // than the three leaves tag null.
            if (server.ApproveTagsType.EqualsIgnoringCase("none"))
            {
                tag = "display";
            }
            else if (server.ApproveTagsType.EqualsIgnoringCase("warn"))
            {
                tag = "highlight";
            }
            else if (server.ApproveTagsType.EqualsIgnoringCase("strict"))
            {
                tag = "allowOnly";
            }

            // Timeline Home is copied as is, so a null home in the JSON stays null here rather
            // than becoming device.
            return new ManicTimeSettingsServer()
            {
                Url = server.Url,
                Username = server.Username,
                Password = server.Password,
                PublishScreenshots = server.PublishScreenshots,
                PublishedTimelines = server.Timelines?.Select(
                        a => new ManicTimeSettingsServerPublishedTimeline()
                        {
                            TimelineHome = a.Home, TimelineType = a.SchemaName
                        })
                    .ToArray(),
                Tags = tag
            };
        }
    }
}
