using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public static class TagCombinationListServiceHelper
{
    /// <summary>
    /// Converts Dictionary of Tag filter combinations and combination tags to a form used by ManicTime.
    /// </summary>
    public static (string[] Parsed, string[] Unparsed) GetTagCombinations(
        Dictionary<string[], string[]> tagCombinations)
    {
        return (TagsParser.TagCombinations.GetDistinctAndSingleCaseTagCombinations(tagCombinations), GetUnparsedTagCombinations(tagCombinations));
    }

    /// <summary>
    /// Flattens to lines. Tags from empty-key entries come first, then one group per keyed entry,
    /// with groups separated by "". For example, {[]: ["a","b"], ["x"]: ["y","x"]} gives
    /// ["a","b","","x","y"].
    /// </summary>
    public static string[] GetUnparsedTagCombinations(Dictionary<string[], string[]> tagCombinations)
    {
        var list = new List<string>();
        var tags = tagCombinations
                   .Where(a => a.Key.Length == 0)
                   .SelectMany(a => a.Value)
                   .Where(a => a is not null && a.Trim() != "") // Ignore empty strings, this is a singular tag combination.
                   .Distinct()
                   .ToArray();

        list.AddRange(tags);

        foreach (var combination in tagCombinations.Where(a => a.Key.Length != 0))
        {
            // A separator is added only when something precedes it, so the output never starts
            // with "".
            if (list.Count > 0)
                list.Add(""); // Add new line.

            // Key tags come first. Distinct is case-sensitive here, so "A" and "a" both stay.
            var combinationTags = combination.Key.Concat(combination.Value)
                                             .Distinct()
                                             .ToArray();

            list.AddRange(combinationTags);
        }

        return list.ToArray();
    }
}
