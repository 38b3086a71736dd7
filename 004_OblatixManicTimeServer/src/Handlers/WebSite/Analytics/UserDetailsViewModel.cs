/*
 * Pairs a user's display name with that user's environment detail view models, one entry per user
 * in TimelinesResult.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;

public class UserDetailsViewModel
{
    public string DisplayName { get; set; }
    public EnvironmentDetailsViewModel[] Environments { get; set; }
}
