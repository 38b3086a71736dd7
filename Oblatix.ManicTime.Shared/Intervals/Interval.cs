/*
 * Intervals intersect only when they share more than an end point. JoinIntervals merges intervals
 * that overlap or touch.
 */
namespace Oblatix.ManicTime.Shared.Intervals;

public sealed record Interval<T>(T Start, T End) where T : IComparable<T>
{
	public bool Intersects(Interval<T> other) => Start.CompareTo(other.End) < 0 && other.Start.CompareTo(End) < 0;
}

public static class Interval
{
	public static Interval<T> Create<T>(T start, T end) where T : IComparable<T> => new(start, end);

	public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
	{
		Interval<T> current = null;
		foreach (var interval in intervals.OrderBy(a => a.Start))
		{
			// Intervals are sorted by start, so one starting at or before the current end merges
			// into it: [1,3], [2,5], [5,6], [8,9] give [1,6] and [8,9].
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
