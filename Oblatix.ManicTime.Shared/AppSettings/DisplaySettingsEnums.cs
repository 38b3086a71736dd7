namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>How durations are shown: 1.50 h, or 1 h 30 min.</summary>
public enum TimeSpanFormat
{
	Longhand,
	Decimal,

	// The same formats under the names that the settings use.
	HoursAndMinutes = Longhand,
	Hours = Decimal,
}

public enum Themes
{
	Default,
	Dark,
}
