namespace Oblatix.ManicTime.Shared.Timelines.Caching;

/// <summary>The stored timelines, kept in memory.</summary>
public interface ITimelineCache
{
	IEnumerable<Timeline> Timelines { get; }
}
