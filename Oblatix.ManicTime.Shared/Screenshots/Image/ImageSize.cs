/*
 * Fits a size into a maximum box keeping aspect ratio: 1920x1080 into 320x180 scales by 1/6; zero
 * sides count as 1, and results are at least 1x1.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Image;

public readonly record struct ImageSize(int Width, int Height)
{
	public ImageSize UniformScaleByMaxResolution(ImageSize max)
	{
		var scale = Math.Min((double)max.Width / Math.Max(Width, 1), (double)max.Height / Math.Max(Height, 1));
		return new ImageSize(Math.Max(1, (int)Math.Round(Width * scale)), Math.Max(1, (int)Math.Round(Height * scale)));
	}

	public bool IsUpscaled(ImageSize original) => Width > original.Width || Height > original.Height;
}
