/*
 * Builds and holds the two cached document stores for tag combination lists: one for the list
 * itself and one for the settings that say where the list comes from. Each store converts between
 * its stored document type and a DTO through a pair of private converters, which it receives as
 * callbacks. Only Configure assigns the two properties, so both stay null until it has run. Both
 * stores use the same timestamp scheme: the DTO carries a formatted timestamp string that is not
 * serialized and is copied back from document metadata.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using System;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListDocumentDatabases : IDocumentDatabase
    {
        private readonly DocumentDatabaseWithCachingFactory _databaseWithCachingFactory;

        public DocumentDatabaseWithCaching<TagCombinationListDocument, int, TagCombinationListDto> TagCombinationListDocumentDatabase { get; private set; }
        public DocumentDatabaseWithCaching<TagCombinationListSourceSettingsDocument, int, TagCombinationListSourceSettingsDto> TagCombinationListSourceSettingsDocumentDatabase { get; private set; }

        public TagCombinationListDocumentDatabases(DocumentDatabaseWithCachingFactory databaseWithCachingFactory)
        {
            _databaseWithCachingFactory = databaseWithCachingFactory;
        }

        /// <summary>
        /// Null passes through as null. The DTO's timestamp string is turned back into a
        /// RandomSequence with Parse, and the lists and update time are copied unchanged.
        /// </summary>
        private TagCombinationListDocument TagCombinationListDtoToDocument(TagCombinationListDto a)
        {
            if (a == null)
            {
                return null;
            }

            return TagCombinationListDocument.Create(
                tagCombinations: a.TagCombinations,
                unparsedTagCombinations: a.UnparsedTagCombinations,
                timestamp: RandomSequence.Parse(a.Timestamp),
                updatedUtcTime: a.UpdatedUtcTime);
        }

        /// <summary>
        /// Reverses the DTO-to-document conversion. A document with no timestamp gives a DTO whose
        /// Timestamp is null, because of the null-conditional Format.
        /// </summary>
        private TagCombinationListDto TagCombinationListDocumentToDto(TagCombinationListDocument a)
        {
            if (a == null)
            {
                return null;
            }

            return new TagCombinationListDto
            {
                TagCombinations = a.TagCombinations,
                UnparsedTagCombinations = a.UnparsedTagCombinations,
                Timestamp = a.Timestamp?.Format(),
                UpdatedUtcTime = a.UpdatedUtcTime
            };
        }

        private TagCombinationListSourceSettingsDocument TagCombinationListSourceSettingsDtoToDocument(TagCombinationListSourceSettingsDto a)
        {
            if (a == null)
            {
                return null;
            }

            // The stored integer is cast to the enum and mapped to a settings value, which is
            // deconstructed into type and path. Only File takes SourceFilePath from the DTO. An
            // integer that matches none of the three cases, such as 99, falls back to
            // TagCombinationListSourceSettings.Default.
            var (sourceType, sourceFilePath) = (TagCombinationListSourceType)a.SourceType switch
            {
                TagCombinationListSourceType.Manual => TagCombinationListSourceSettings.Manual,
                TagCombinationListSourceType.File => TagCombinationListSourceSettings.File(a.SourceFilePath),
                TagCombinationListSourceType.Service => TagCombinationListSourceSettings.Service,
                _ => TagCombinationListSourceSettings.Default
            };

            return TagCombinationListSourceSettingsDocument.Create(
                sourceType: sourceType,
                sourceFilePath: sourceFilePath,
                timestamp: RandomSequence.Parse(a.Timestamp),
                updatedUtcTime: a.UpdatedUtcTime);
        }

        private TagCombinationListSourceSettingsDto TagCombinationListSourceSettingsDocumentToDto(TagCombinationListSourceSettingsDocument a)
        {
            if (a == null)
            {
                return null;
            }

            // SourceType is stored as its integer value, and the DTO-to-document conversion casts
            // it back.
            return new TagCombinationListSourceSettingsDto
            {
                SourceFilePath = a.SourceFilePath,
                SourceType = (int)a.SourceType,
                Timestamp = a.Timestamp?.Format(),
                UpdatedUtcTime = a.UpdatedUtcTime
            };
        }

        void IDocumentDatabase.Configure()
        {
            // Each new timestamp comes from the current one: parse the string, advance it with
            // Next, then format it again. The timestamp is kept out of the serialized body, and
            // SetUpdateDocumentMetadata writes it and the update time back onto the DTO from
            // metadata.
            var tagCombinationListConfiguration = DocumentConfiguration.Create<TagCombinationListDto>()
                .SetDocumentType("TagCombinationList")
                .SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime, isComputed: false)
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((a, metadata) =>
                {
                    a.Timestamp = metadata.Timestamp;
                    a.UpdatedUtcTime = metadata.UpdatedUtcTime;
                    return a;
                });

            var tagCombinationListSourceSettingsConfiguration = DocumentConfiguration.Create<TagCombinationListSourceSettingsDto>()
                .SetDocumentType("TagCombinationListSourceSettings")
                .SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime, isComputed: false)
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((a, metadata) =>
                {
                    a.Timestamp = metadata.Timestamp;
                    a.UpdatedUtcTime = metadata.UpdatedUtcTime;
                    return a;
                });

            // idSelector returns 0 for every document, so every document maps to id 0. Ids are
            // converted to and from text with Convert. The timestamp and update-time selectors
            // read the document fields that the converters fill.
            TagCombinationListDocumentDatabase = _databaseWithCachingFactory.Create<TagCombinationListDocument, int, TagCombinationListDto>(DocumentDatabaseWithCachingConfiguration.Create<TagCombinationListDocument, int, TagCombinationListDto>(
                records: tagCombinationListConfiguration,
                dtoToDocument: TagCombinationListDtoToDocument,
                parseDocumentId: Convert.ToInt32,
                documentToDto: TagCombinationListDocumentToDto,
                formatDocumentId: Convert.ToString,
                idSelector: a => 0,
                timestampSelector: a => a.Timestamp,
                updatesSelector: a => a.UpdatedUtcTime,
                cacheDuration: TimeSpan.FromMinutes(5)));

            TagCombinationListSourceSettingsDocumentDatabase = _databaseWithCachingFactory.Create<TagCombinationListSourceSettingsDocument, int, TagCombinationListSourceSettingsDto>(DocumentDatabaseWithCachingConfiguration.Create<TagCombinationListSourceSettingsDocument, int, TagCombinationListSourceSettingsDto>(
                records: tagCombinationListSourceSettingsConfiguration,
                dtoToDocument: TagCombinationListSourceSettingsDtoToDocument,
                parseDocumentId: Convert.ToInt32,
                documentToDto: TagCombinationListSourceSettingsDocumentToDto,
                formatDocumentId: Convert.ToString,
                idSelector: a => 0,
                timestampSelector: a => a.Timestamp,
                updatesSelector: a => a.UpdatedUtcTime,
                cacheDuration: TimeSpan.FromMinutes(5)));
        }
    }
}
