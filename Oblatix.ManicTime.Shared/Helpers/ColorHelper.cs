/*
 * Converts colors to and from six-digit hex RGB text, so "1A2B3C" is R 26, G 43, B 60. Parsing
 * accepts a leading # and ignores bits above the low 24.
 */
using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class ColorHelper
{
	public static string ToRgbString(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

	public static Color RgbValuesToColor(int r, int g, int b) => Color.FromArgb(r, g, b);

	public static Color ToRgb(string rgb)
	{
		var value = Convert.ToInt32(rgb.TrimStart('#'), 16);
		return RgbValuesToColor((value >> 16) & 255, (value >> 8) & 255, value & 255);
	}
}
