namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The timelines' database.</summary>
public interface ITimelineDatabase
{
	/// <summary>The stored timelines and those kept in memory.</summary>
	Task<CacheInfo> GetCacheInfoAsync(CancellationToken cancellationToken);
}
