/*
 * An immutable pair of source type and optional file path that says where the tag combination list
 * comes from; Manual and Service carry no path, and File takes one.
 */
namespace Oblatix.ManicTime.Server.TagCombinationLists;

public record TagCombinationListSourceSettings(TagCombinationListSourceType SourceType, string? SourceFilePath)
{
    public static readonly TagCombinationListSourceSettings Manual = new(TagCombinationListSourceType.Manual, null);
    public static readonly TagCombinationListSourceSettings Service = new(TagCombinationListSourceType.Service, null);

    public static readonly TagCombinationListSourceSettings Default = Manual;

    public static TagCombinationListSourceSettings File(string path) => new(TagCombinationListSourceType.File, path);
}
