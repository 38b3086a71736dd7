/*
 * Flat transfer shape of one owner's custom work-time settings, pairing each setting with a type
 * value and nullable hour or time fields.
 */
using System;

namespace Oblatix.ManicTime.Server.Settings;

public class CustomWorkTimeSettingsDto
	{
	public int OwnerId { get; set; }
	public CustomWorkTimeSettingsOwnerType OwnerType { get; set; }
	public CustomWorkTimeSettingsType ExpectedUserWorkHoursType { get; set; }
	public double? ExpectedUserWorkHours { get; set; }
	public CustomWorkTimeSettingsType RequiredPresenceType { get; set; }
	public TimeSpan? RequiredPresenceFrom { get; set; }
	public TimeSpan? RequiredPresenceTo { get; set; }
	}
