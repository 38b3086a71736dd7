using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.LegacyTimelines.Data
{
    /// <summary>
    /// A folder, group, group list or activity as a v2 client sends it: its id and its values ("displayName", "startTime",
    /// "endTime", "isActive", "notes", "color", ...). The values that name other entities: "parentId" and "folderId" (a folder),
    /// "groupId" (a group), "groupListId" (a group list), "groupIds" (groups).
    /// </summary>
    public class LegacyEntity
    {
        public string Id { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }
}
