namespace Oblatix.ManicTime.Shared;

/// <summary>A service that caches data; with the cache disabled it reads the data anew each time.</summary>
public interface ICacheThingsAsync
{
	Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken);
}
