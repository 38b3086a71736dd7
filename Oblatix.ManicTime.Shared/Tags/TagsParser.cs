using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>
/// The predefined tag list as text: a tag combination a line ("Client A, Design"), blank lines skipped. A header line
/// <c>[user1, user2]</c> (users) or <c>{team}</c> (teams) opens a group whose lines only those see; the lines before
/// the first header are for everyone; headers that follow each other open one group for all of them.
/// </summary>
public static class TagsParser
{
	public static class LineParser
	{
		public static bool IsHeader(string line) =>
			line.Length > 1 && (line[0] == '[' && line[^1] == ']' || line[0] == '{' && line[^1] == '}');

		/// <summary>The groups by their header lines (an empty key: the lines for everyone, always the first).</summary>
		public static Dictionary<string[], string[]> ParseTagCombinationLists(string text)
		{
			var groups = new List<(List<string> Headers, List<string> Lines)> { (new List<string>(), new List<string>()) };
			foreach (var line in (text ?? "").SplitIntoLines(StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
			{
				if (IsHeader(line))
				{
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
			return groups.ToDictionary(a => a.Headers.ToArray(), a => a.Lines.ToArray());
		}
	}

	public static class TagCombinations
	{
		/// <summary>
		/// The list as stored: the lines for everyone, then each group's headers and lines; each line's tags joined by ", ",
		/// a tag in the casing that the list first has it in, each line once in its group. A key that is not a header is a
		/// username (<c>[name]</c>). Throws <see cref="InvalidTagNameException"/> for a blank tag or one with a line break.
		/// </summary>
		public static string[] GetDistinctAndSingleCaseTagCombinations(Dictionary<string[], string[]> tagCombinations)
		{
			var casings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var result = new List<string>();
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
						return casings.TryAdd(tag, tag) ? tag : casings[tag];
					})))
					.Distinct()
					.ToArray());
			}
			return result.ToArray();
		}

		/// <summary>The lines of a stored list that the user sees: those for everyone, and those of groups that name him or one of his teams.</summary>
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

/// <summary>A tag of a tag combination is blank or holds a line break; the web API answers 400.</summary>
public class InvalidTagNameException : ErrorCodeException
{
	public InvalidTagNameException(string tagName)
		: base("InvalidTagName", $"Invalid tag name: '{tagName}'.")
	{
	}
}
