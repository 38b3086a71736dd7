namespace Oblatix.ManicTime.Server.Settings;

public enum CustomWorkTimeSettingsOwnerType
{
}

/// <summary>
/// Inherit is 0 and therefore the default value.
/// </summary>
public enum CustomWorkTimeSettingsType
{
	Inherit,
	Enabled,
	Disabled,
	Custom,
	Empty,
}

public enum ActiveTimeSource
{
	ComputerUsage,
}

public enum ActiveTagsType
{
	All,
}
