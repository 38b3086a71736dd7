/*
 * Helpers on the settings document. WithValues replaces the type, path and update time while
 * keeping the timestamp, and GetSettings drops the storage fields to give the plain settings
 * record. The service uses GetSettings to compare the stored source type and path with new ones.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public static class TagCombinationListSourceSettingsDocumentExtensions
{
    public static TagCombinationListSourceSettingsDocument WithValues(this TagCombinationListSourceSettingsDocument document,
                                                                      TagCombinationListSourceType sourceType,
                                                                      string? sourceFilePath,
                                                                      DateTime updatedUtcTime)
    {
        return new TagCombinationListSourceSettingsDocument(sourceType, sourceFilePath, document.Timestamp, updatedUtcTime);
    }

    public static TagCombinationListSourceSettings GetSettings(this TagCombinationListSourceSettingsDocument document)
    {
        return new TagCombinationListSourceSettings(document.SourceType, document.SourceFilePath);
    }
}
