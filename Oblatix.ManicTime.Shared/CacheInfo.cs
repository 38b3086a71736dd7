namespace Oblatix.ManicTime.Shared;

/// <summary>
/// SqlTimelineService fills EntryCount with the changelog row count and MemoryCacheCount with the
/// cached timelines, which is 0 before the first load.
/// </summary>
public record CacheInfo(long EntryCount, int MemoryCacheCount);
