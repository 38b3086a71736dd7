using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The stored timelines and their changes. Writers hold the timeline's lock (<see cref="Locking.TimelineLockService"/>).</summary>
public interface ITimelineService
{
	/// <summary>Null when there is none.</summary>
	Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

	Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken);

	Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

	/// <summary>Throws <see cref="System.Data.DBConcurrencyException"/> when the key (or single-instance key) is taken.</summary>
	Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken);

	/// <summary>Deletes the timeline and its content; the reason and the environment that asked are logged.</summary>
	Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment = null, CancellationToken cancellationToken = default);

	/// <summary>
	/// Appends changes numbered on from the timeline's last change and records the client's new update state.
	/// Throws <see cref="ConcurrencyException"/> when the timeline changed since it was read, or its last change is not the expected one.
	/// </summary>
	/// <param name="incomingSourceIdMap">The client's ids of the entities that the changes write, by change sequence.</param>
	Task<Timeline> AddLegacyTimelineChangesAsync(Timeline timeline, Change[] changes, RandomSequence expectedLastChangeId, DeviceUpdateState deviceUpdateState,
		Dictionary<int, string> incomingSourceIdMap, SystemEnvironment updateEnvironment, CancellationToken cancellationToken);

	/// <summary>Moves the timeline to another device.</summary>
	Task<Timeline> SetHomeEnvironmentAsync(Timeline timeline, string environmentId, bool resetDeviceUpdateState, SystemEnvironment updateEnvironment,
		CancellationToken cancellationToken);

	/// <summary>The client's ids of the given entities (by entity id, the sequence of the change that created it).</summary>
	Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, int entityTypeId, int[] entityIds, CancellationToken cancellationToken);

	/// <summary>The stored batches of changes of the timeline's change log that end after <paramref name="afterSequence"/> and at most at <paramref name="toSequence"/>, in order.</summary>
	Task<Change[][]> GetChangesAsync(Timeline timeline, int afterSequence, int toSequence, CancellationToken cancellationToken);

	/// <summary>The sequence of the latest change of each entity that the client knows by these ids.</summary>
	Task<Dictionary<string, int>> GetEntityChangeIdsAsync(string timelineKey, int entityTypeId, string[] sourceIds, CancellationToken cancellationToken);
}

/// <summary>Published when a timeline's changes were stored (or the timeline was deleted).</summary>
public sealed record TimelineChangesStored(string TimelineKey);
