namespace Oblatix.ManicTime.Shared;

/// <summary>A dictionary that its holder cannot change.</summary>
public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
{
	public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
		: base(dictionary)
	{
	}
}
