/*
 * Queues a parameterless action on the thread pool.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class ThreadHelper
{
	public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
}
