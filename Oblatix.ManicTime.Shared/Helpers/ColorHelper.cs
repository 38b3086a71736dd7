using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class ColorHelper
{
	/// <summary>The color as six hexadecimal digits, RRGGBB (no '#').</summary>
	public static string ToRgbString(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";
}
