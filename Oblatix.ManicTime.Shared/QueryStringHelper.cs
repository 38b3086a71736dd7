using System.Collections.Specialized;
using System.Net;

namespace Oblatix.ManicTime.Shared;

public static class QueryStringHelper
{
	/// <summary>name=value pairs joined by '&amp;', both escaped; a null value leaves its pair out.</summary>
	public static string CreateQueryString(NameValueCollection values) =>
		string.Join("&", values.AllKeys
			.Where(a => values[a] != null)
			.Select(a => Uri.EscapeDataString(a) + "=" + Uri.EscapeDataString(values[a])));

	/// <summary>The value with its %XX escapes and '+' decoded (the web application encodes some values once more).</summary>
	public static string UrlDecode(string value) => WebUtility.UrlDecode(value);
}
