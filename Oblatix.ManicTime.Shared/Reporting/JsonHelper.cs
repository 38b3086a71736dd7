/*
 * Converts milliseconds since the Unix epoch to a DateTimeOffset at UTC.
 */
namespace Oblatix.ManicTime.Shared.Reporting;

public static class JsonHelper
{
	public static DateTimeOffset FromJsonDateTime(long milliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
}
