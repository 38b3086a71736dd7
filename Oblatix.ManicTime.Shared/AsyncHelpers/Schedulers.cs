using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public static class Schedulers
{
	/// <summary>Runs observers on the thread pool, off the thread that published.</summary>
	public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
