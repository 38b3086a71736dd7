/*
 * Retry delays are indexed from 1 and clamped to the list ends. With delays 1s, 5s and 30s, retry
 * 2 gives 5s and retry 10 gives 30s.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class TaskHelper
{
	public class TaskRetryDelays
	{
		private readonly TimeSpan[] _delays;

		public TaskRetryDelays(params TimeSpan[] delays)
		{
			_delays = delays;
		}

		public TimeSpan Get(int retry) => _delays[Math.Clamp(retry - 1, 0, _delays.Length - 1)];
	}
}
