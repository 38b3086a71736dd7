/*
 * Holds a stored tag combination list: its parsed and unparsed combinations, the last update time
 * in UTC and a RandomSequence timestamp. CreateNew leaves the timestamp null and stamps the
 * current time. Update builds a fresh document that carries over the old timestamp. The Set
 * methods change the instance in place but never touch Timestamp.
 */
using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListDocument
    {
        public string[] TagCombinations { get; private set; }
        public string[] UnparsedTagCombinations { get; private set; }
        public DateTime UpdatedUtcTime { get; private set; }
        /// <summary>
        /// Assigned only through Create, so it is null for a document made by CreateNew.
        /// </summary>
        public RandomSequence Timestamp { get; private set; }

        public static TagCombinationListDocument Create(
            string[] tagCombinations, string[] unparsedTagCombinations, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            return new TagCombinationListDocument
            {
                TagCombinations = tagCombinations,
                UnparsedTagCombinations = unparsedTagCombinations,
                Timestamp = timestamp,
                UpdatedUtcTime = updatedUtcTime
            };
        }

        public void SetUpdatedUtcTime(DateTime updatedUtcTime)
        {
            UpdatedUtcTime = updatedUtcTime;
        }

        public void SetTagCombinations(string[] tagCombinations, string[] unparsedTagCombinations, DateTime updatedUtcTime)
        {
            TagCombinations = tagCombinations;
            UnparsedTagCombinations = unparsedTagCombinations;
            UpdatedUtcTime = updatedUtcTime;
        }

        public static TagCombinationListDocument CreateNew(string[] tagCombinations, string[] unparsedTagCombinations)
        {
            return Create(tagCombinations, unparsedTagCombinations, null, DateTime.UtcNow);
        }

        /// <summary>
        /// Returns a new instance and leaves the original unchanged; document must not be null.
        /// </summary>
        public static TagCombinationListDocument Update(TagCombinationListDocument document, string[] tagCombinations, string[] unparsedTagCombinations)
        {
            return Create(tagCombinations, unparsedTagCombinations, document.Timestamp, DateTime.UtcNow);
        }
    }
}
