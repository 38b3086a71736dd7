/*
 * Bundles a day-start shift value with one details view model per user.
 */
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

public class TimelinesResult
{
    public int ShiftDayStart { get; set; }
    public UserDetailsViewModel[] Users { get; set; }
}
