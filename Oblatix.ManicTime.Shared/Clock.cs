namespace Oblatix.ManicTime.Shared;

public static class Clock
{
	/// <summary>The local time, with its offset.</summary>
	public static DateTimeOffset Now() => DateTimeOffset.Now;
}
