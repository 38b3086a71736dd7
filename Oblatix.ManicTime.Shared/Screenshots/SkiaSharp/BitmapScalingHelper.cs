using Oblatix.ManicTime.Shared.Screenshots.Image;
using SkiaSharp;

namespace Oblatix.ManicTime.Shared.Screenshots.SkiaSharp;

/// <summary>Reads and scales screenshot images (SkiaSharp).</summary>
public static class BitmapScalingHelper
{
	/// <summary>The box that a thumbnail fits in.</summary>
	public static readonly ImageSize ThumbnailDefaultSize = new(320, 180);

	/// <summary>The image's size from its header, null when the file is no image.</summary>
	public static ImageSize? GetImageSize(string path)
	{
		using var codec = SKCodec.Create(path);
		return codec == null ? null : new ImageSize(codec.Info.Width, codec.Info.Height);
	}

	/// <summary>Writes the image scaled down to fit <paramref name="maxSize"/> (never up) as a JPEG; false when the source is no image.</summary>
	public static bool CreateThumbnail(string sourcePath, string thumbnailPath, ImageSize maxSize)
	{
		using var bitmap = SKBitmap.Decode(sourcePath);
		if (bitmap == null)
		{
			return false;
		}

		var original = new ImageSize(bitmap.Width, bitmap.Height);
		var size = original.UniformScaleByMaxResolution(maxSize);
		size = size.IsUpscaled(original) ? original : size;
		using var scaled = bitmap.Resize(new SKImageInfo(size.Width, size.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
		using var file = File.Create(thumbnailPath);
		return scaled.Encode(file, SKEncodedImageFormat.Jpeg, 85);
	}
}
