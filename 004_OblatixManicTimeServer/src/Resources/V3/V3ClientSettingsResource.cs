/*
 * Client settings in the v3 format: stored JSON content parsed into a dictionary of setting names
 * and values, plus a self link.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Databases.Timelines;

namespace Oblatix.ManicTime.Server.Resources.V3;

public class V3ClientSettingsResource
{
    /// <summary>
    /// One shared settings object for all calls. Date-like strings stay as strings, and the values
    /// pass through EntityValuesConverter.
    /// </summary>
    private static readonly JsonSerializerSettings ContentSettings = new()
    {
        DateParseHandling = DateParseHandling.None,
        Converters = { new EntityValuesConverter() },
    };

    public Dictionary<string, object> Settings { get; set; }

    public V3Link[] Links { get; set; }

    /// <summary>
    /// Malformed content throws from DeserializeObject, so no resource is created.
    /// </summary>
    public static V3ClientSettingsResource Create(IUris uris, string content) => new()
    {
        Settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(content, ContentSettings),
        Links = new[] { new V3Link("self", uris.ClientSettings()) },
    };
}
