namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>A time range from Start to End (End not included).</summary>
public sealed record Interval<T>(T Start, T End) where T : IComparable<T>
{
	/// <summary>Whether the two ranges share some time (touching ends do not).</summary>
	public bool Intersects(Interval<T> other) => Start.CompareTo(other.End) < 0 && other.Start.CompareTo(End) < 0;
}

public static class Interval
{
	public static Interval<T> Create<T>(T start, T end) where T : IComparable<T> => new(start, end);

	/// <summary>The ranges that the intervals cover, ordered: overlapping or touching ones joined into one.</summary>
	public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
	{
		Interval<T> current = null;
		foreach (var interval in intervals.OrderBy(a => a.Start))
		{
			if (current != null && interval.Start.CompareTo(current.End) <= 0)
			{
				current = interval.End.CompareTo(current.End) > 0 ? current with { End = interval.End } : current;
				continue;
			}

			if (current != null)
			{
				yield return current;
			}

			current = interval;
		}

		if (current != null)
		{
			yield return current;
		}
	}
}
