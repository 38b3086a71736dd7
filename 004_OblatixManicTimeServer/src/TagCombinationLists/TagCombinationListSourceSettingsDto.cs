/*
 * A plain mutable transfer shape of the settings, with the source type as an integer and the
 * timestamp as text.
 */
namespace Oblatix.ManicTime.Server.TagCombinationLists;

public class TagCombinationListSourceSettingsDto
{
    public int SourceType { get; set; }
    public string? SourceFilePath { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string? Timestamp { get; set; }
}
