/*
 * Gives shared access to the Rx task-pool scheduler.
 */
using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public static class Schedulers
{
	public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
