namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>Times as the web application's JSON gives them: milliseconds since 1970-01-01 UTC.</summary>
public static class JsonHelper
{
	public static DateTimeOffset FromJsonDateTime(long milliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
}
