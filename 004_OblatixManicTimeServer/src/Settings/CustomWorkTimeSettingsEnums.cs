namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Whose work time a custom setting is; the web UI's numbers.</summary>
public enum CustomWorkTimeSettingsOwnerType
{
}

/// <summary>Whether a user's or team's own work time applies, or the one it inherits.</summary>
public enum CustomWorkTimeSetingsType
{
	Inherit,
	Enabled,
	Disabled,
	Custom,
	Empty,
}

/// <summary>What counts as active time: computer usage, or other sources by the web UI's numbers.</summary>
public enum ActiveTimeSource
{
	ComputerUsage,
}

/// <summary>Which tags count as active time: all, or others by the web UI's numbers.</summary>
public enum ActiveTagsType
{
	All,
}
