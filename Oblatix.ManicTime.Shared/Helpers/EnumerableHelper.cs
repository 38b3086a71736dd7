/*
 * Small extensions for sequences, sets and cancellation checks.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class EnumerableHelper
{
	public static void Each<T>(this IEnumerable<T> items, Action<T> action)
	{
		foreach (var item in items)
		{
			action(item);
		}
	}

	public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items) => set.UnionWith(items);

	public static HashSet<TKey> ToHashSet<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) => items.Select(key).ToHashSet();

	/// <summary>
	/// Compares the two as sets, ignoring duplicates and order, so [1, 1, 2] matches [2, 1].
	/// </summary>
	public static bool IsEquivalentTo<T>(this IEnumerable<T> items, IEnumerable<T> other) => items.ToHashSet().SetEquals(other);

	/// <summary>
	/// True only for a cancellation exception while this particular token is cancelled; a
	/// cancellation caused by some other token does not count.
	/// </summary>
	public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken) =>
		exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
}
