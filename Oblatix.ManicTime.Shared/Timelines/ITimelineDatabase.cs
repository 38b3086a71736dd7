/*
 * Declares the timeline store's single query, which returns its cache information.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineDatabase
{
	Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken);
}
