namespace Oblatix.ManicTime.Shared.AppSettings;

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
