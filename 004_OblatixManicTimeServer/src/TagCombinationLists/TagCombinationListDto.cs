/*
 * Data shape of a tag combination list as the document store reads and writes it, with the
 * timestamp kept as text.
 */
using System;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListDto
    {
        public string[] TagCombinations { get; set; }
        public string[] UnparsedTagCombinations { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }
    }
}
