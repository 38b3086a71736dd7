/*
 * Holds a device environment with an optional display-name override and its update time. Also
 * defines the before/after pair published when an environment is saved, and the kinds of timeline
 * access.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

public sealed record TimelineEnvironment(SystemEnvironment Environment, string DeviceDisplayName, DateTime UpdatedUtcTime)
{
	/// <summary>
	/// Uses the explicit name first, then the environment's display name, then its system name.
	/// </summary>
	public string GetDisplayName() => DeviceDisplayName ?? Environment.DeviceDisplayName ?? Environment.DeviceSystemName;
}

public sealed record TimelineEnvironmentSaved(string EnvironmentId, TimelineEnvironment TimelineEnvironmentBeforeSave, TimelineEnvironment TimelineEnvironmentAfterSave);

public enum TimelineAccessType
{
	Read,
	EditContent,
	Write,
	WriteNoLock
}
