/*
 * Plain data holders for client settings, grouped by area: connection nests a proxy object, day
 * view nests a zoom object, and display settings use the shared TimeSpanFormat type.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsAutomaticVersionCheckDto
{
    public bool? Enabled { get; set; }
}

public class ClientSettingsConnectionDto
{
    /// <summary>
    /// Nested reference-typed settings such as Proxy are null until assigned.
    /// </summary>
    public ClientSettingsConnectionProxyDto Proxy { get; set; }
}

public class ClientSettingsConnectionProxyDto
{
    public string Username { get; set; }
    public string Password { get; set; }
}

public class ClientSettingsDatabaseDto
{
    public string ForcedPassword { get; set; }
}

public class ClientSettingsDayViewDto
{
    public ClientSettingsZoomDto Zoom { get; set; }
}

public class ClientSettingsZoomDto
{
    public bool? RememberRange { get; set; }
}

public class ClientSettingsDisplayDto
{
    /// <summary>
    /// Nullable, like every value-typed setting here, so a setting can be left without a value
    /// instead of defaulting to zero or false.
    /// </summary>
    public TimeSpanFormat? StatisticsTimeSpanFormat { get; set; }

    public TimeSpanFormat? DaySummaryTimeSpanFormat { get; set; }

    public int? DayStartShift { get; set; }

    public int? SnapPeriod { get; set; }
}
