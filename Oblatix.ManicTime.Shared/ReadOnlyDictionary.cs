/*
 * Exposes a read-only view over a given dictionary under this namespace as well.
 */
namespace Oblatix.ManicTime.Shared;

public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
{
	public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
		: base(dictionary)
	{
	}
}
