/*
 * Response shape that TagsController's edit-tags GET fills: source type, file path, manual tag
 * lines and the list URL.
 */
using Oblatix.ManicTime.Server.TagCombinationLists;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public class TagsHandler_EditTags
{
    public TagCombinationListSourceType SourceType { get; set; }

    public string FileLocation { get; set; }

    public string[] ManualTags { get; set; }

    public string TagCombinationListUrl { get; set; }
}
