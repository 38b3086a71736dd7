/*
 * Splits a sequence into arrays of at most size items each; the last array may be shorter.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class BatchHelper
{
	public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int size) => items.Chunk(size);
}
