/*
 * Declares the timeline operations: lookup by timeline key or single-instance key, listing,
 * creation, deletion, applying legacy change batches, setting the home environment, and mapping
 * between entity IDs and source IDs. Every call takes a cancellation token. Methods that change a
 * timeline return a Timeline, which callers should use in place of the one they passed, because
 * Timeline's properties are init-only and the passed instance cannot reflect the change.
 */
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
	Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

	Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken);

	Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

	Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken);

	/// <summary>
	/// The environment and the cancellation token are optional and default to null and default.
	/// </summary>
	Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment = null, CancellationToken cancellationToken = default);

	Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, Change[] changes, RandomSequence expectedLastChangeId, DeviceUpdateState deviceUpdateState,
		Dictionary<int, string> incomingSourceIdMap, SystemEnvironment updateEnvironment, CancellationToken cancellationToken);

	Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string environmentId, bool resetDeviceUpdateState, SystemEnvironment updateEnvironment,
		CancellationToken cancellationToken);

	Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, int entityTypeId, int[] entityIds, CancellationToken cancellationToken);

	Task<Change[][]> GetChangesAsync(Timeline timeline, int afterSequence, int toSequence, CancellationToken cancellationToken);

	Task<Dictionary<string, int>> GetEntityChangeIdsAsync(string timelineKey, int entityTypeId, string[] sourceIds, CancellationToken cancellationToken);
}

/// <summary>
/// Message carrying only the key of the timeline whose changes were stored.
/// </summary>
public sealed record TimelineChangesStored(string TimelineKey);
