/*
 * Pairs a counter with a random value and round-trips them as text like "3-000000ff": decimal
 * sequence, dash, eight lowercase hex digits. Next advances the counter and keeps the random
 * value, or starts at 1 with a fresh random value when given null.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared;

public sealed record RandomSequence(int Sequence, int RandomValue)
{
	/// <summary>
	/// Random.Shared.Next() is never negative, so Format writes it in eight hex digits and Parse
	/// reads the same value back.
	/// </summary>
	public static RandomSequence CreateNew(int sequence = 1) => new(sequence, Random.Shared.Next());

	public string Format() => Sequence.ToString(CultureInfo.InvariantCulture) + "-" + RandomValue.ToString("x8", CultureInfo.InvariantCulture);

	public override string ToString() => Format();

	public static RandomSequence Parse(string value)
	{
		// Null or empty text parses to null; other text without exactly one dash and two parseable
		// parts throws FormatException.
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

public static class RandomSequenceExtensions
{
	public static RandomSequence Next(this RandomSequence sequence) => sequence == null ? RandomSequence.CreateNew() : sequence with { Sequence = sequence.Sequence + 1 };
}
