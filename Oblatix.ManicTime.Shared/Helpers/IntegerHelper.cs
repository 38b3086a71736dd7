namespace Oblatix.ManicTime.Shared.Helpers;

public static class IntegerHelper
{
	/// <summary>The numbers from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
	public static IEnumerable<int> Through(this int from, int to) => Enumerable.Range(from, to - from + 1);
}
