/*
 * The stored form of the source settings, whose timestamp stays null until the database has stored
 * the document. CreateNew builds an unsaved document with a null timestamp, which makes the
 * service call CreateAsync. Update keeps the stored timestamp, so UpdateAsync is used instead.
 * Both stamp the current UTC time, and Create assembles a document from explicit values.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public record TagCombinationListSourceSettingsDocument(
    TagCombinationListSourceType SourceType,
    string? SourceFilePath,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    public static TagCombinationListSourceSettingsDocument Create(TagCombinationListSourceType sourceType,
                                                                  string? sourceFilePath,
                                                                  RandomSequence timestamp,
                                                                  DateTime updatedUtcTime)
    {
        return new TagCombinationListSourceSettingsDocument(sourceType, sourceFilePath, timestamp, updatedUtcTime);
    }

    public static TagCombinationListSourceSettingsDocument CreateNew(TagCombinationListSourceType sourceType, string? sourceFilePath)
    {
        return new TagCombinationListSourceSettingsDocument(sourceType, sourceFilePath, null, DateTime.UtcNow);
    }

    public static TagCombinationListSourceSettingsDocument Update(TagCombinationListSourceSettingsDocument document,
                                                                  TagCombinationListSourceType sourceType,
                                                                  string? sourceFilePath)
    {
        // The null-forgiving operator assumes the given document was loaded from the database.
        return Create(sourceType, sourceFilePath, document.Timestamp!, DateTime.UtcNow);
    }
}
