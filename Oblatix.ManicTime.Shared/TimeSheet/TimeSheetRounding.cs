namespace Oblatix.ManicTime.Shared.TimeSheet;

public enum RoundingOption
{
	Nearest,
	Up,
	Down,
}

public class TimeSheetRounding
{
	private readonly bool _enabled;
	private readonly int _accuracyInSeconds;
	private readonly RoundingOption _option;
	private readonly bool _neverRoundToZero;

	public TimeSheetRounding(bool enabled, int accuracyInSeconds, RoundingOption option, bool neverRoundToZero)
	{
		_enabled = enabled;
		_accuracyInSeconds = accuracyInSeconds;
		_option = option;
		_neverRoundToZero = neverRoundToZero;
	}

	/// <summary>
	/// Disabled, or an accuracy ≤ 0, returns seconds unchanged. With accuracy 900 and 1000 s:
	/// Nearest gives 900, Up 1800, Down 900. 450 goes to 900, away from zero. 400 with Nearest
	/// gives 0, or 900 when neverRoundToZero is set. Zero or negative input is never raised.
	/// </summary>
	public int Round(int seconds)
	{
		if (!_enabled || _accuracyInSeconds <= 0)
		{
			return seconds;
		}

		var units = (double)seconds / _accuracyInSeconds;
		var rounded = (int)(_option switch
		{
			RoundingOption.Up => Math.Ceiling(units),
			RoundingOption.Down => Math.Floor(units),
			_ => Math.Round(units, MidpointRounding.AwayFromZero),
		}) * _accuracyInSeconds;
		return rounded == 0 && seconds > 0 && _neverRoundToZero ? _accuracyInSeconds : rounded;
	}
}
