namespace Oblatix.ManicTime.Shared;

/// <summary>What a database holds (<see cref="EntryCount"/>) and how much of it is kept in memory.</summary>
public record CacheInfo(long EntryCount, int MemoryCacheCount);
