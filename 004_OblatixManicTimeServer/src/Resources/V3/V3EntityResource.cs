/*
 * Turns report activities, groups, group lists and folders into one entity shape: a type name, a
 * string id and a JSON object of values, or a deletion marker with no values. Create starts from
 * the entity's extra JSON text, or an empty object, and then writes each non-null named field over
 * it. Fields given here therefore replace same-named keys from the extra JSON. Folders pass their
 * Values text through without any named fields. Ids are formatted with the invariant culture, so
 * the same number always gives the same string.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Server.Resources.V3;

public class V3EntityResource
{
    public string EntityType { get; set; }

    public string EntityId { get; set; }

    /// <summary>
    /// Left out of the JSON when null; only the CreateDeleted records set it, always to true.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsDeleted { get; set; }

    /// <summary>
    /// Left out of the JSON for deletion records, which never set it.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public JObject Values { get; set; }

    public static V3EntityResource CreateReportActivityEntityResource(ActivityReportActivity a) => Create("activity", a.ActivityId, a.Other,
        ("displayName", a.Name), ("groupId", Id(a.GroupId)), ("groupListId", Id(a.GroupListId)), ("startTime", a.StartTime), ("endTime", a.EndTime),
        ("isActive", a.IsActive), ("isBillable", a.IsBillable), ("notes", a.Notes));

    public static V3EntityResource CreateReportGroupEntityResource(ReportGroup a) => Create("group", a.GroupId, a.Other,
        ("displayName", a.Name), ("key", a.Key), ("color", a.Color), ("groupType", a.GroupType), ("isBillable", a.IsBillable));

    public static V3EntityResource CreateReportGroupListEntityResource(ReportGroupList a) => Create("groupList", a.GroupListId, a.Other,
        ("displayName", a.Name), ("key", a.Key), ("color", a.Color), ("isBillable", a.IsBillable), ("groupIds", a.GroupIds.Select(g => Id(g)).ToArray()));

    public static V3EntityResource CreateReportFolderEntityResource(ReportFolder a) => Create("folder", a.FolderId, a.Values);

    public static V3EntityResource CreateDeletedReportActivityEntityResource(int id) => CreateDeleted("activity", id);

    public static V3EntityResource CreateDeletedReportGroupEntityResource(int id) => CreateDeleted("group", id);

    public static V3EntityResource CreateDeletedReportGroupListEntityResource(int id) => CreateDeleted("groupList", id);

    public static V3EntityResource CreateDeletedFolderEntityResource(int id) => CreateDeleted("folder", id);

    /// <summary>
    /// A null id gives null, and Create then leaves that key out instead of writing a JSON null.
    /// </summary>
    private static string Id(int? id) => id?.ToString(CultureInfo.InvariantCulture);

    private static V3EntityResource CreateDeleted(string entityType, int id) => new() { EntityType = entityType, EntityId = Id(id), IsDeleted = true };

    private static V3EntityResource Create(string entityType, int id, string other, params (string Name, object Value)[] values)
    {
        // DateParseHandling.None keeps date-like strings in the extra JSON as plain strings, so
        // they are not turned into dates and reformatted.
        var result = other == null ? new JObject() : JsonConvert.DeserializeObject<JObject>(other, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        // Null fields are skipped, so a key taken from the extra JSON keeps its value unless the
        // matching field is non-null.
        foreach (var value in values.Where(a => a.Value != null))
        {
            result[value.Name] = JToken.FromObject(value.Value);
        }

        return new V3EntityResource { EntityType = entityType, EntityId = Id(id), Values = result };
    }
}
