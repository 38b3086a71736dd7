/*
 * Middleware that replaces the request body with a decompressing stream when the whole
 * Content-Encoding value is "deflate" or "gzip", ignoring case. Other encodings pass through
 * unchanged. If the server exposes a maximum body size, the decompressed body is buffered up to
 * that limit and exceeding it ends the request with 413. Otherwise the stream is decompressed
 * lazily.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Hosting;

public class RequestDecompressionMiddleware
{
	readonly RequestDelegate _next;

	public RequestDecompressionMiddleware(RequestDelegate next)
	{
		_next = next;
	}
	
	public async Task Invoke(HttpContext context)
	{
		string contentEncodingHeader = context.Request.Headers[HeaderNames.ContentEncoding];

		Stream decompressionStream = null;
		
		if (contentEncodingHeader.EqualsIgnoringCase("deflate"))
		{
			decompressionStream = new DeflateStream(context.Request.Body, CompressionMode.Decompress);
		}
		else if (contentEncodingHeader.EqualsIgnoringCase("gzip"))
		{
			decompressionStream = new GZipStream(context.Request.Body, CompressionMode.Decompress);
		}

		if (decompressionStream != null)
		{
			// The limit is applied to decompressed bytes, since a small compressed body can expand
			// far beyond the limit.
			var maxRequestBodySize = context.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize;

			if (maxRequestBodySize != null)
			{
				var bufferedBody = await ReadLimitedAsync(decompressionStream, maxRequestBodySize.Value, context.RequestAborted);
				await decompressionStream.DisposeAsync();

				if (bufferedBody == null)
				{
					context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
					return;
				}

				decompressionStream = bufferedBody;
			}

			context.Request.Body = decompressionStream;
			// Content-Length described the compressed bytes, so it no longer matches the new body.
			context.Request.Headers.Remove(HeaderNames.ContentLength);
		}
		
		await _next.Invoke(context);
	}

	/// <summary>
	/// Copies the stream in 80 KB chunks and checks the size before each write. With a limit of
	/// 100000, the first read reaches 81920, and a second full read would make 163840, so it
	/// returns null. Otherwise it rewinds the buffer so the next handler reads from the start.
	/// </summary>
	private static async Task<Stream> ReadLimitedAsync(Stream source, long limit, CancellationToken cancellationToken)
	{
		var result = new MemoryStream();
		var buffer = new byte[81920];
		int read;

		while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
		{
			if (result.Length + read > limit)
			{
				result.Dispose();
				return null;
			}

			result.Write(buffer, 0, read);
		}

		result.Position = 0;
		return result;
	}
}
