/*
 * Derives a stable color from a name by hashing its upper-cased text, so names that differ only in
 * case get the same color. Saturation falls between 0.55 and 0.84 and lightness between 0.45 and
 * 0.59.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class RandomColorGenerator
{
	public static Color GetRandomColor(string name)
	{
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes((name ?? "").ToUpperInvariant()));
		// A hue from the hash, with a saturation and lightness that read well on light and dark backgrounds.
		return FromHsl(BitConverter.ToUInt16(hash, 0) % 360, 0.55 + hash[2] % 30 / 100.0, 0.45 + hash[3] % 15 / 100.0);
	}

	/// <summary>
	/// HSL to RGB by 60-degree hue sector. For hue 120, saturation 0.5 and lightness 0.5: chroma is
	/// 0.5, x is 0 and m is 0.25, giving RGB 64, 191, 64.
	/// </summary>
	private static Color FromHsl(double hue, double saturation, double lightness)
	{
		var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
		var x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
		var m = lightness - chroma / 2;
		var (r, g, b) = (int)(hue / 60) switch
		{
			0 => (chroma, x, 0.0),
			1 => (x, chroma, 0.0),
			2 => (0.0, chroma, x),
			3 => (0.0, x, chroma),
			4 => (x, 0.0, chroma),
			_ => (chroma, 0.0, x),
		};
		return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
	}
}
