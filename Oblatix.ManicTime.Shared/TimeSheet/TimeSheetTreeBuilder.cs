namespace Oblatix.ManicTime.Shared.TimeSheet;

public class TimeSheetTreeNode
{
	/// <summary>
	/// Seconds and RoundedSeconds hold one cell per totals column.
	/// </summary>
	public TimeSheetTreeNode(string name, int level, int cellCount)
	{
		Name = name;
		Level = level;
		Seconds = new int[cellCount];
		RoundedSeconds = new int[cellCount];
	}

	public string Name { get; }

	public int Level { get; }

	public int[] Seconds { get; }

	public int[] RoundedSeconds { get; private set; }

	public int RoundedTotal => RoundedSeconds.Sum();

	public List<string> Notes { get; } = new();

	/// <summary>
	/// Case-insensitive, so names differing only in case share the first-created node.
	/// </summary>
	public SortedDictionary<string, TimeSheetTreeNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Leaves round each cell. Parents add their children's rounded cells instead of rounding their
	/// own sum. Two leaves of 400 s at 900 Nearest give 0, where 800 s rounded would give 900.
	/// </summary>
	internal void UpdateRoundedSeconds(TimeSheetRounding rounding)
	{
		if (Children.Count == 0)
		{
			RoundedSeconds = Seconds.Select(rounding.Round).ToArray();
			return;
		}

		foreach (var child in Children.Values)
		{
			child.UpdateRoundedSeconds(rounding);
		}

		RoundedSeconds = Enumerable.Range(0, Seconds.Length).Select(i => Children.Values.Sum(a => a.RoundedSeconds[i])).ToArray();
	}
}

public class TimeSheetTreeBuilder
{
	private readonly ColumnOptions[] _columns;
	private readonly bool _includeNotes;
	private readonly TotalsColumnGenerator _totals;
	private readonly TimeSpan _dayStartShift;
	private readonly Func<TimeSheetActivity, DateTime, int> _getElapsedSecondsForDate;
	private readonly TimeSheetTreeNode _root;

	public TimeSheetTreeBuilder(ColumnOptions[] columns, bool includeNotes, TotalsColumnGenerator totals, int dayStartShift,
		Func<TimeSheetActivity, DateTime, int> getElapsedSecondsForDate)
	{
		_columns = columns;
		_includeNotes = includeNotes;
		_totals = totals;
		_dayStartShift = TimeSpan.FromHours(dayStartShift);
		_getElapsedSecondsForDate = getElapsedSecondsForDate;
		_root = new TimeSheetTreeNode(null, -1, CellCount);
	}

	/// <summary>
	/// At least one cell, even with no totals columns.
	/// </summary>
	private int CellCount => Math.Max(1, _totals.ColumnCount);

	public void AddActivity(TimeSheetActivity activity)
	{
		// Days are counted after shifting back by the day start. With a shift of 4, an activity
		// from 02:00 to 05:00 on 11 Dec falls under both 10 and 11 Dec. One tick is taken off the
		// end, so an activity ending exactly at a shifted midnight adds no day.
		var firstDay = (activity.StartTime.DateTime - _dayStartShift).Date;
		var lastDay = (activity.EndTime.DateTime - _dayStartShift).AddTicks(-1).Date;
		for (var day = firstDay; day <= lastDay; day = day.AddDays(1))
		{
			var seconds = _totals.Includes(day) ? _getElapsedSecondsForDate(activity, day) : 0;
			if (seconds <= 0)
			{
				continue;
			}

			var node = _root;
			// With no columns the seconds go to the root, which GetTreeList leaves out. A null
			// column value is grouped as "".
			for (var level = 0; level < _columns.Length; level++)
			{
				var name = _columns[level].GetValue(activity) ?? "";
				if (!node.Children.TryGetValue(name, out var child))
				{
					node.Children[name] = child = new TimeSheetTreeNode(name, level, CellCount);
				}

				node = child;
			}

			// A negative column index goes to cell 0.
			node.Seconds[Math.Max(0, _totals.GetColumnIndex(day))] += seconds;
			// Notes are deduplicated by exact, case-sensitive match. Blank notes are skipped.
			if (_includeNotes && !string.IsNullOrWhiteSpace(activity.Notes) && !node.Notes.Contains(activity.Notes))
			{
				node.Notes.Add(activity.Notes);
			}
		}
	}

	public void UpdateRoundedTotals(TimeSheetRounding rounding) => _root.UpdateRoundedSeconds(rounding);

	/// <summary>
	/// Depth-first: each node comes before its children, and children come in name order.
	/// </summary>
	public List<TimeSheetTreeNode> GetTreeList()
	{
		var result = new List<TimeSheetTreeNode>();
		void Add(TimeSheetTreeNode node)
		{
			foreach (var child in node.Children.Values)
			{
				result.Add(child);
				Add(child);
			}
		}

		Add(_root);
		return result;
	}

	public string[] GetColumnNames() => _columns.Select(a => a.Name).ToArray();
}
