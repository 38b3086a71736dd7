using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A number in a sequence, told apart from the same number of another sequence by the sequence's random value:
/// the id of a timeline change, the timestamp of a stored version. Written as "sequence-randomValue" (hex).
/// </summary>
public sealed record RandomSequence(int Sequence, int RandomValue)
{
	public static RandomSequence CreateNew(int sequence = 1) => new(sequence, Random.Shared.Next());

	public RandomSequence Next() => this with { Sequence = Sequence + 1 };

	public string Format() => Sequence.ToString(CultureInfo.InvariantCulture) + "-" + RandomValue.ToString("x8", CultureInfo.InvariantCulture);

	public override string ToString() => Format();

	/// <summary>Null for an empty value.</summary>
	public static RandomSequence Parse(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return null;
		}

		var parts = value.Split('-');
		if (parts.Length != 2
			|| !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence)
			|| !int.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var randomValue))
		{
			throw new FormatException("Invalid sequence: " + value);
		}

		return new RandomSequence(sequence, randomValue);
	}
}
