/*
 * Wraps an action that runs on Dispose at most once, even when calls are concurrent; Empty does
 * nothing.
 */
namespace Oblatix.ManicTime.Shared;

public sealed class Disposable : IDisposable
{
	public static readonly IDisposable Empty = new Disposable(null);

	private Action _dispose;

	public Disposable(Action dispose)
	{
		_dispose = dispose;
	}

	public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}
