using System.Net;

namespace Oblatix.ManicTime.Shared;

public static class QueryStringHelper
{
	/// <summary>The value with its %XX escapes and '+' decoded (the web application encodes some values once more).</summary>
	public static string UrlDecode(string value) => WebUtility.UrlDecode(value);
}
