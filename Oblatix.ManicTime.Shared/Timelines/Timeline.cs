using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>How a timeline's content reaches the server.</summary>
public enum TimelineUpdateProtocol
{
	/// <summary>A v2 client uploads activities under its own ids (source ids), which the server maps to changes.</summary>
	V1,

	/// <summary>The server writes the changes itself (server timelines, v3 clients, plug-ins).</summary>
	V2
}

public sealed record TimelineProperty(string Name, string Value, string ValueHash, bool IsPrivate)
{
	/// <param name="isPrivate">Kept on the server, not shown to clients.</param>
	public static TimelineProperty Create(string name, string value, string valueHash, bool isPrivate = false) => new(name, value, valueHash, isPrivate);
}

/// <summary>An outside source (a plug-in) that a timeline's content is read from.</summary>
public sealed record TimelineSource(string Name);

/// <summary>Where the client's uploads stand: the key that its next upload must name, and its own data.</summary>
public sealed record DeviceUpdateState(string UpdateKey, string UpdateData);

/// <summary>The change log that holds a timeline's content, and the id of its last change (null while it has none).</summary>
public sealed record TimelineChangeLog(string Key, RandomSequence LastChangeId);

public sealed record TimelineUpdate(DateTime UpdatedUtcTime, SystemEnvironment Environment);

public sealed record Timeline
{
	/// <summary>The key that the client chose; republishing keeps it.</summary>
	public string TimelineKey { get; init; }

	/// <summary>New with each publish; reports and legacy ids follow it.</summary>
	public string PublishKey { get; init; }

	/// <summary>A key that only one timeline may have (a user's server tag timeline), or null.</summary>
	public string SingleInstanceKey { get; init; }

	public int OwnerId { get; init; }

	public string Name { get; init; }

	public ChangeLogSchema Schema { get; init; }

	public TimelineSource Source { get; init; }

	/// <summary>The device (environment) that the timeline belongs to.</summary>
	public string EnvironmentId { get; init; }

	public Dictionary<string, TimelineProperty> Properties { get; init; } = new();

	public DeviceUpdateState DeviceUpdateState { get; init; }

	public TimelineUpdateProtocol UpdateProtocol { get; init; }

	/// <summary>Null when the content is read from an outside source.</summary>
	public TimelineChangeLog PublicChangeLog { get; init; }

	public TimelineUpdate LastUpdate { get; init; }

	/// <summary>The stored version, for optimistic updates.</summary>
	public RandomSequence Timestamp { get; init; }

	public RandomSequence GetLastChangeId() => PublicChangeLog?.LastChangeId;

	public string GetDeviceDisplayName(TimelineEnvironment environment = null) => environment?.GetDisplayName() ?? EnvironmentId;
}
