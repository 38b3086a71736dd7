/*
 * Subscribes with a handler that logs and swallows any exception thrown for a value, so that
 * exception does not propagate out of the observer.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared;

public static class SafeObservableExtensions
{
	public static IDisposable SafeSubscribe<T>(this IObservable<T> observable, Action<T> onNext) =>
		System.ObservableExtensions.Subscribe(observable, value =>
		{
			try
			{
				onNext(value);
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
			}
		});
}
