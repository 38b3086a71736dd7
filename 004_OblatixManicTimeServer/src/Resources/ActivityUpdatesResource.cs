/*
 * Carries one activity update for a timeline. It holds the current and new update keys, the update
 * data, the client environment, and changed folders, groups, group lists and activities as legacy
 * entities. Deleted ids are listed separately for each kind.
 */
using Oblatix.ManicTime.Server.LegacyTimelines.Data;

namespace Oblatix.ManicTime.Server.Resources
{
    public class ActivityUpdatesResource
    {
        public string TimelineKey { get; set; }

        public string CurrentUpdateKey { get; set; }

        public string NewUpdateKey { get; set; }

        public string UpdateData { get; set; }

        /// <summary>
        /// This is typed dynamic, so the environment is taken in whatever shape it arrives.
        /// </summary>
        public dynamic ClientEnvironment { get; set; }

        public LegacyEntity[] Folders { get; set; }

        public LegacyEntity[] Groups { get; set; }

        public LegacyEntity[] GroupLists { get; set; }

        public LegacyEntity[] Activities { get; set; }

        public string[] DeletedActivityIds { get; set; }

        public string[] DeletedGroupListIds { get; set; }

        public string[] DeletedGroupIds { get; set; }

        public string[] DeletedFolderIds { get; set; }
    }
}
