/*
 * Reads image sizes and writes JPEG thumbnails with SkiaSharp.
 */
using Oblatix.ManicTime.Shared.Screenshots.Image;
using SkiaSharp;

namespace Oblatix.ManicTime.Shared.Screenshots.SkiaSharp;

public static class BitmapScalingHelper
{
	public static readonly ImageSize ThumbnailDefaultSize = new(320, 180);

	public static ImageSize? GetImageSize(string path)
	{
		using var codec = SKCodec.Create(path);
		// The codec reads only what it needs for the dimensions; null means the file could not be
		// opened as an image.
		return codec == null ? null : new ImageSize(codec.Info.Width, codec.Info.Height);
	}

	public static bool CreateThumbnail(string sourcePath, string thumbnailPath, ImageSize maxSize)
	{
		using var bitmap = SKBitmap.Decode(sourcePath);
		// An undecodable source returns false before any thumbnail file is created.
		if (bitmap == null)
		{
			return false;
		}

		var original = new ImageSize(bitmap.Width, bitmap.Height);
		var size = original.UniformScaleByMaxResolution(maxSize);
		// The image shrinks to fit maxSize but never grows: a 200x100 source would scale to
		// 320x160, so it keeps 200x100.
		size = size.IsUpscaled(original) ? original : size;
		using var scaled = bitmap.Resize(new SKImageInfo(size.Width, size.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
		using var file = File.Create(thumbnailPath);
		// Encodes at JPEG quality 85; File.Create overwrites an existing thumbnail.
		return scaled.Encode(file, SKEncodedImageFormat.Jpeg, 85);
	}
}
