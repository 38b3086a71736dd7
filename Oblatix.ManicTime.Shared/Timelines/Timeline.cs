/*
 * Defines the timeline record and the small records it holds: properties, source, device update
 * state, public change log and last update. All members are init-only, so changes are made by
 * creating a copy with a with expression.
 */
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Shared.Timelines;

public enum TimelineUpdateProtocol
{
	V1,

	V2
}

public sealed record TimelineProperty(string Name, string Value, string ValueHash, bool IsPrivate)
{
	public static TimelineProperty Create(string name, string value, string valueHash, bool isPrivate = false) => new(name, value, valueHash, isPrivate);
}

public sealed record TimelineSource(string Name);

public sealed record DeviceUpdateState(string UpdateKey, string UpdateData);

public sealed record TimelineChangeLog(string Key, RandomSequence LastChangeId);

public sealed record TimelineUpdate(DateTime UpdatedUtcTime, SystemEnvironment Environment);

public sealed record Timeline
{
	public string TimelineKey { get; init; }

	public string PublishKey { get; init; }

	public string SingleInstanceKey { get; init; }

	public int OwnerId { get; init; }

	public string Name { get; init; }

	public ChangeLogSchema Schema { get; init; }

	public TimelineSource Source { get; init; }

	public string EnvironmentId { get; init; }

	/// <summary>
	/// Defaults to an empty dictionary; the dictionary itself is mutable and a with copy shares the
	/// same instance with the original.
	/// </summary>
	public Dictionary<string, TimelineProperty> Properties { get; init; } = new();

	public DeviceUpdateState DeviceUpdateState { get; init; }

	public TimelineUpdateProtocol UpdateProtocol { get; init; }

	public TimelineChangeLog PublicChangeLog { get; init; }

	public TimelineUpdate LastUpdate { get; init; }

	public RandomSequence Timestamp { get; init; }

	/// <summary>
	/// Null when the timeline has no public change log.
	/// </summary>
	public RandomSequence GetLastChangeId() => PublicChangeLog?.LastChangeId;

	/// <summary>
	/// Falls back to EnvironmentId when no environment is given or its display name is null.
	/// </summary>
	public string GetDeviceDisplayName(TimelineEnvironment environment = null) => environment?.GetDisplayName() ?? EnvironmentId;
}
