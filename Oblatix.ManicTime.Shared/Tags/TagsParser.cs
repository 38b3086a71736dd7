/*
 * Parses text in which tag combinations are grouped under bracketed headers, normalizes it and
 * filters it for one user. ParseTagCombinationLists turns the text into a map from header groups
 * to lines. GetDistinctAndSingleCaseTagCombinations flattens that map back into a line list,
 * wrapping header names that lack brackets and unifying tag casing. GetForTeamOrUser walks such a
 * list and keeps the lines under headers that name the user in square brackets or one of their
 * teams in braces. An invalid tag throws InvalidTagNameException.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.Tags;

public static class TagsParser
{
	public static class LineParser
	{
		/// <summary>
		/// A header is at least two characters wrapped in [] or {}. GetForTeamOrUser reads [] as
		/// user names and {} as team names.
		/// </summary>
		public static bool IsHeader(string line) =>
			line.Length > 1 && (line[0] == '[' && line[^1] == ']' || line[0] == '{' && line[^1] == '}');

		public static Dictionary<string[], string[]> ParseTagCombinationLists(string text)
		{
			// Starts with one group that has no header, so lines that come before any header are
			// collected under an empty header array.
			var groups = new List<(List<string> Headers, List<string> Lines)> { (new List<string>(), new List<string>()) };
			foreach (var line in (text ?? "").SplitIntoLines(StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
			{
				if (IsHeader(line))
				{
					// Consecutive headers share one group. A new group starts only when the
					// current group has no headers (the initial group) or already has lines, so
					// "[a]\n[b]\nx" yields one group ["[a]","[b]"] -> ["x"].
					if (groups[^1].Headers.Count == 0 || groups[^1].Lines.Count > 0)
					{
						groups.Add((new List<string>(), new List<string>()));
					}
					groups[^1].Headers.Add(line);
				}
				else
				{
					groups[^1].Lines.Add(line);
				}
			}
			// The keys are arrays, which compare by reference, so the same header text in two
			// separate groups gives two entries instead of a collision.
			return groups.ToDictionary(a => a.Headers.ToArray(), a => a.Lines.ToArray());
		}
	}

	public static class TagCombinations
	{
		public static string[] GetDistinctAndSingleCaseTagCombinations(Dictionary<string[], string[]> tagCombinations)
		{
			var casings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var result = new List<string>();
			// Groups without headers are sorted first and the sort is stable. Their lines
			// therefore come before any header and stay included for everyone in GetForTeamOrUser.
			foreach (var group in tagCombinations.OrderBy(a => a.Key.Length == 0 ? 0 : 1))
			{
				result.AddRange(group.Key.Select(a => a.Trim()).Select(a => LineParser.IsHeader(a) ? a : "[" + a + "]"));
				result.AddRange((group.Value ?? Array.Empty<string>())
					.Where(a => !string.IsNullOrWhiteSpace(a))
					.Select(a => string.Join(", ", TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a).Select(tag =>
					{
						if (!TagUtil.IsValidTag(tag))
						{
							throw new InvalidTagNameException(tag);
						}
						// The first casing seen for a tag, across all groups, is reused for every
						// later occurrence. For example, "Foo" followed by "FOO" yields "Foo" both
						// times.
						return casings.TryAdd(tag, tag) ? tag : casings[tag];
					})))
					.Distinct()
					.ToArray());
			}
			return result.ToArray();
		}

		public static string[] GetForTeamOrUser(string[] tagCombinations, string username, ISet<string> teamNames)
		{
			var result = new List<string>();
			var isIncluded = true;
			var previousIsHeader = false;
			foreach (var line in tagCombinations)
			{
				var isHeader = LineParser.IsHeader(line);
				if (isHeader)
				{
					var names = line[1..^1].Split(TagUtil.TagSeparator).Select(a => a.Trim());
					var isForUser = line[0] == '[' ? names.Contains(username, StringComparer.OrdinalIgnoreCase) : names.Any(teamNames.Contains);
					// Stacked headers combine with OR. Under "[alice]" followed by "{dev}", the
					// next lines are included for alice and for members of dev.
					isIncluded = (previousIsHeader && isIncluded) || isForUser;
				}
				else if (isIncluded)
				{
					result.Add(line);
				}
				previousIsHeader = isHeader;
			}
			return result.Distinct().ToArray();
		}
	}
}

public class InvalidTagNameException : ErrorCodeException
{
	public InvalidTagNameException(string tagName)
		: base("InvalidTagName", $"Invalid tag name: '{tagName}'.")
	{
	}
}
