/*
 * Renders a time sheet tree as tab-separated text with CRLF line ends. It writes a header row,
 * then one row per node with the node's name in the column of its level, then a total row that
 * sums the top-level nodes.
 */
namespace Oblatix.ManicTime.Shared.TimeSheet;

public static class TimeSheetToText
{
	public static string GetText(List<TimeSheetTreeNode> nodes, string[] columnNames, string[] totalsHeaderNames, bool includeTotals, bool includeNotes)
	{
		var lines = new List<IEnumerable<string>>();
		var header = columnNames.AsEnumerable();
		header = includeNotes ? header.Append("Notes") : header;
		lines.Add(header.Concat(includeTotals ? totalsHeaderNames : Array.Empty<string>()).Append("Total"));

		foreach (var node in nodes)
		{
			var cells = columnNames.Select((_, i) => i == node.Level ? node.Name : "");
			cells = includeNotes ? cells.Append(string.Join("; ", node.Notes)) : cells;
			lines.Add(cells.Concat(includeTotals ? node.RoundedSeconds.Select(FormatCell) : Array.Empty<string>()).Append(Format(node.RoundedTotal)));
		}

		var topLevel = nodes.Where(a => a.Level == 0).ToArray();
		// Per-column totals add up only level-0 nodes. The number of columns is taken from the
		// first such node, or 0 when there is none.
		var totals = Enumerable.Range(0, topLevel.FirstOrDefault()?.RoundedSeconds.Length ?? 0).Select(i => topLevel.Sum(a => a.RoundedSeconds[i])).ToArray();
		var last = columnNames.Select((_, i) => i == 0 ? "Total" : "");
		last = includeNotes ? last.Append("") : last;
		lines.Add(last.Concat(includeTotals ? totals.Select(FormatCell) : Array.Empty<string>()).Append(Format(totals.Sum())));

		return string.Join("\r\n", lines.Select(a => string.Join("\t", a.Select(Clean)))) + "\r\n";
	}

	private static string Format(int seconds)
	{
		// Rounds to whole minutes with halves going away from zero, then prints h:mm. For example,
		// 5430 s is 90.5 min, which rounds to 91 and prints as "1:31".
		var minutes = (int)Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero);
		return $"{minutes / 60}:{minutes % 60:00}";
	}

	private static string FormatCell(int seconds) => seconds == 0 ? "" : Format(seconds);

	/// <summary>
	/// Tabs and line breaks become spaces so a value cannot break the row and column layout.
	/// </summary>
	private static string Clean(string value) => value?.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
