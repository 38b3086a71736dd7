namespace Oblatix.ManicTime.Shared.Helpers;

public static class BatchHelper
{
	/// <summary>The items in consecutive groups of at most <paramref name="size"/>.</summary>
	public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int size) => items.Chunk(size);
}
