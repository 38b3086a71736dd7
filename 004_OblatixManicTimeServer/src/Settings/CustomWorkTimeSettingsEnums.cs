namespace Oblatix.ManicTime.Server.Settings;

public enum CustomWorkTimeSettingsOwnerType
{
}

public enum CustomWorkTimeSetingsType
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
