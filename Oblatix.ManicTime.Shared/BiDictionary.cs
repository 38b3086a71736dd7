/*
 * A two-way map: Add fills both directions, so values must be unique on each side. A lookup by the
 * second value returns the default when it is missing.
 */
namespace Oblatix.ManicTime.Shared;

public class BiDictionary<TFirst, TSecond>
{
	private readonly Dictionary<TFirst, TSecond> _byFirst = new();
	private readonly Dictionary<TSecond, TFirst> _bySecond = new();

	public void Add(TFirst first, TSecond second)
	{
		_byFirst.Add(first, second);
		_bySecond.Add(second, first);
	}

	public TFirst GetBySecondOrDefault(TSecond second) => _bySecond.GetValueOrDefault(second);
}
