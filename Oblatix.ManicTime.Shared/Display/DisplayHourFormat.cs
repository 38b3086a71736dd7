namespace Oblatix.ManicTime.Shared.Display;

public enum DisplayHourFormat
{
	Twelve,
	TwentyFour,

	// The same formats under the names that the settings and reports use.
	Format12h = Twelve,
	Format24h = TwentyFour,
	H24 = TwentyFour,
}
