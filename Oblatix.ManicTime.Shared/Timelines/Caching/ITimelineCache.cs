/*
 * Exposes the timelines held by a cache as an enumerable.
 */
namespace Oblatix.ManicTime.Shared.Timelines.Caching;

public interface ITimelineCache
{
	IEnumerable<Timeline> Timelines { get; }
}
