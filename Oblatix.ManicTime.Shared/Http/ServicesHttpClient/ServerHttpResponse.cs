/*
 * Records the status code, throws for a non-success status, then reads the body synchronously as
 * JSON into Resource. A blank body leaves Resource at its default.
 */
using System.Net;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Http.ServicesHttpClient;

public class ServerHttpResponse<T>
{
	public ServerHttpResponse(HttpResponseMessage response)
	{
		StatusCode = response.StatusCode;
		response.EnsureSuccessStatusCode();
		using var reader = new StreamReader(response.Content.ReadAsStream());
		var body = reader.ReadToEnd();
		Resource = string.IsNullOrWhiteSpace(body) ? default : JsonConvert.DeserializeObject<T>(body);
	}

	public HttpStatusCode StatusCode { get; }

	public T Resource { get; }
}
