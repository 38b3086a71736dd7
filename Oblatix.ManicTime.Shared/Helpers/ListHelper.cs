/*
 * Removes the first match of each item. The items are copied first, so they may come from the list
 * itself.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class ListHelper
{
	public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
	{
		foreach (var item in items.ToArray())
		{
			list.Remove(item);
		}
	}
}
