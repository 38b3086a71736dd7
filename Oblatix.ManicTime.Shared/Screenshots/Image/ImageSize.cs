namespace Oblatix.ManicTime.Shared.Screenshots.Image;

/// <summary>The size of an image in pixels.</summary>
public readonly record struct ImageSize(int Width, int Height)
{
	/// <summary>The size scaled with its aspect ratio kept to the largest that fits in <paramref name="max"/>.</summary>
	public ImageSize UniformScaleByMaxResolution(ImageSize max)
	{
		var scale = Math.Min((double)max.Width / Math.Max(Width, 1), (double)max.Height / Math.Max(Height, 1));
		return new ImageSize(Math.Max(1, (int)Math.Round(Width * scale)), Math.Max(1, (int)Math.Round(Height * scale)));
	}

	/// <summary>Whether this size is larger than the original one.</summary>
	public bool IsUpscaled(ImageSize original) => Width > original.Width || Height > original.Height;
}
