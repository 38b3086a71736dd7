using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>A device that timelines belong to: what its client last told of it, and the name that a user gave it.</summary>
public sealed record TimelineEnvironment(SystemEnvironment Environment, string DeviceDisplayName, DateTime UpdatedUtcTime)
{
	public string GetDisplayName() => DeviceDisplayName ?? Environment.DeviceDisplayName ?? Environment.DeviceSystemName;
}

/// <summary>Published by <see cref="TimelineEnvironmentDatabase"/> on each save; before is null for a new device.</summary>
public sealed record TimelineEnvironmentSaved(string EnvironmentId, TimelineEnvironment TimelineEnvironmentBeforeSave, TimelineEnvironment TimelineEnvironmentAfterSave);

public enum TimelineAccessType
{
	Read,
	EditContent,
	Write,
	WriteNoLock
}
