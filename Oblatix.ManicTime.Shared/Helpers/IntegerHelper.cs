/*
 * Yields the integers from from to to, both included, so 3.Through(5) gives 3, 4, 5 and
 * 3.Through(2) gives nothing.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class IntegerHelper
{
	public static IEnumerable<int> Through(this int from, int to) => Enumerable.Range(from, to - from + 1);
}
