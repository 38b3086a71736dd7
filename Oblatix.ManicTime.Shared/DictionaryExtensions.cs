/*
 * Removes the given key-value pairs from a concurrent dictionary, but only where both the key and
 * the value still match.
 */
using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared;

public static class DictionaryExtensions
{
	public static void RemoveRange<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> entries)
	{
		// ToArray takes a snapshot of the entries first, so the entries may come from this same
		// dictionary.
		foreach (var entry in entries.ToArray())
		{
			dictionary.TryRemove(entry);
		}
	}
}
