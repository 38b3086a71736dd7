/*
 * Builds and decodes URL query text. Keys with a null value are left out, and a key added twice
 * yields its comma-joined values, e.g. a=1 and a=2 give "a=1%2C2".
 */
using System.Collections.Specialized;
using System.Net;

namespace Oblatix.ManicTime.Shared;

public static class QueryStringHelper
{
	public static string CreateQueryString(NameValueCollection values) =>
		string.Join("&", values.AllKeys
			.Where(a => values[a] != null)
			.Select(a => Uri.EscapeDataString(a) + "=" + Uri.EscapeDataString(values[a])));

	public static string UrlDecode(string value) => WebUtility.UrlDecode(value);
}
