/*
 * Asynchronous form of switching a component's cache on or off.
 */
namespace Oblatix.ManicTime.Shared;

public interface ICacheThingsAsync
{
	Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken);
}
