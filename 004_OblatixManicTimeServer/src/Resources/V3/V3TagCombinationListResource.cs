/*
 * Builds the V3 tag combination list in two ways: from raw lines, or from an existing
 * TagCombinationListResource. Raw lines are joined with newlines and parsed into groups keyed by
 * arrays of users. Groups with an empty key form the general list, and every other group becomes a
 * per-user list. Both paths add a self link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.Resources.V3;

public class V3TagCombinationListResource
{
    public string[] TagCombinations { get; set; }

    public V3UserTagCombinationListResource[] UserTagCombinationLists { get; set; }

    public V3Link[] Links { get; set; }

    public static V3TagCombinationListResource Create(IUris uris, string[] tagCombinations)
    {
        // A null array is treated as no lines.
        var groups = TagsParser.LineParser.ParseTagCombinationLists(string.Join("\n", tagCombinations ?? Array.Empty<string>()));
        // All empty-key groups are flattened into one array in the order the parser returns them.
        return new V3TagCombinationListResource
        {
            TagCombinations = groups.Where(a => a.Key.Length == 0).SelectMany(a => a.Value).ToArray(),
            UserTagCombinationLists = groups.Where(a => a.Key.Length != 0)
                .Select(a => new V3UserTagCombinationListResource { Users = a.Key, TagCombinations = a.Value })
                .ToArray(),
            Links = new[] { new V3Link("self", uris.TagCombinationList()) },
        };
    }

    /// <summary>
    /// A null source gives a null result, and a null per-user list stays null rather than becoming
    /// empty.
    /// </summary>
    public static V3TagCombinationListResource CreateV3TagCombinationListResource(TagCombinationListResource resource, IUris uris) =>
        resource == null ? null : new V3TagCombinationListResource
        {
            TagCombinations = resource.TagCombinations,
            UserTagCombinationLists = resource.UserTagCombinationLists?
                .Select(a => new V3UserTagCombinationListResource { Users = a.Users, TagCombinations = a.TagCombinations })
                .ToArray(),
            Links = new[] { new V3Link("self", uris.TagCombinationList()) },
        };
}

public class V3UserTagCombinationListResource
{
    public string[] Users { get; set; }

    public string[] TagCombinations { get; set; }
}
