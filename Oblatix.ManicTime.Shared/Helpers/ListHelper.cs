namespace Oblatix.ManicTime.Shared.Helpers;

public static class ListHelper
{
	/// <summary>Removes each of the items (the first equal one) from the list.</summary>
	public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
	{
		foreach (var item in items.ToArray())
		{
			list.Remove(item);
		}
	}
}
