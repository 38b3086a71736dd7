/*
 * Builds the view model for a periodic summary e-mail, which compares the current report period
 * with the previous one. BuildAsync drives the work. It resolves the two date ranges with
 * MailPeriod and loads one dashboard per range. Those two dashboards then feed every table
 * builder, and each table row shows a current value, a previous value and their signed difference.
 * Shared helpers do the formatting of durations, times, day counts and percentages, and also build
 * the links back to the web analytics pages. Every link and report query is scoped to the same
 * team id and date format. The settings snapshot decides which optional tables and rows appear and
 * how numbers are displayed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.WebSite;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Mailing
{
  /// <summary>
  /// Each instance holds the report type, the team and the subject template for one kind of mail.
  /// It can be reused for any date through BuildAsync.
  /// </summary>
  public class MailTemplateViewModelBuilderInstance
  {
    readonly TopGroupsReportService _topGroupsReportService;
    readonly AnalyticsService _analyticsService;
    readonly ActiveDaysReport _activeDaysReport;
    readonly RangeServiceProvider _rangeServiceProvider;
    readonly TeamDatabase _teamDatabase;
    readonly TagReports _tagReports;
    readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    readonly Translation _translation;
    /// <summary>
    /// The report type selects the period length in MailPeriod, the subject range text, the period
    /// labels and the tag totalling mode.
    /// </summary>
    readonly MailReportType _reportType;
    /// <summary>
    /// Null and 0 are treated alike: there is no team name in the subject, no subtitle and no
    /// teamId in the links. The raw value is still passed to every report query.
    /// </summary>
    readonly int? _teamId;
    /// <summary>
    /// May contain the placeholders "[range]" and "[team]". GetTitle and GetSubjectAsync replace
    /// them.
    /// </summary>
    readonly string _subjectTemplate;
    /// <summary>
    /// Used for every date sent to report queries and written into URLs, so those strings always
    /// use a month-day-year layout with no leading zeros.
    /// </summary>
    readonly string _dateFormat;

    public MailTemplateViewModelBuilderInstance(
        TopGroupsReportService topGroupsReportService,
        AnalyticsService analyticsService,
        ActiveDaysReport activeDaysReport,
        RangeServiceProvider rangeServiceProvider,
        TeamDatabase teamDatabase,
        TagReports tagReports,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        Translation translation,
        MailReportType reportType,
        int? teamId,
        string subjectTemplate)
    {
      _topGroupsReportService = topGroupsReportService;
      _analyticsService = analyticsService;
      _activeDaysReport = activeDaysReport;
      _rangeServiceProvider = rangeServiceProvider;
      _teamDatabase = teamDatabase;
      _tagReports = tagReports;
      _appSettingsSnapshot = appSettingsSnapshot;
      _translation = translation;
      _reportType = reportType;
      _teamId = teamId;
      _subjectTemplate = subjectTemplate;
      // This format is fixed rather than culture dependent, so the URLs and the string-based
      // report queries parse the same way whatever the server culture is.
      _dateFormat = "M-d-yyyy";
    }

    /// <summary>
    /// Loads the dashboards for the current and previous periods, then assembles the header fields,
    /// the ordered tables and the three top-10 groups. forceCurrentPeriod is only forwarded to
    /// MailPeriod, which decides which ranges count as current and previous. Both dashboards are
    /// built before any table, because every table builder needs both.
    /// </summary>
    public async Task<MailTemplateViewModel> BuildAsync(DateTime currentDate, bool forceCurrentPeriod,
        CancellationToken cancellationToken)
    {
      // A single range service is created and shared by both dashboard builds, so both periods are
      // evaluated with the same instance.
      var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);
      var mailPeriod = new MailPeriod(_reportType, currentDate,
          _appSettingsSnapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
      var currentDashboard = await GetDashboardViewModelAsync(mailPeriod.Current, rangeService,
          cancellationToken).ConfigureAwait(false);
      var previousDashboard = await GetDashboardViewModelAsync(mailPeriod.Previous, rangeService,
          cancellationToken).ConfigureAwait(false);
      // The per-user tables and columns appear if either period had more than one user. For
      // example, 1 user now and 3 last period still counts as multiple, so the two columns stay
      // comparable.
      var multipleUsers = currentDashboard.NoOfAllUsers > 1 || previousDashboard.NoOfAllUsers > 1;
      var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
      var model = new MailTemplateViewModel
      {
        ServerUrl = serverUrl,
        DashboardUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
        Title = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
        Subject = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
        WeekendDays = currentDashboard.WeekendDays.Length,
        WorkFreeDays = currentDashboard.WorkFreeDays.Length,
        WorkTotalDays = currentDashboard.WorkTotalDays.Length,
        Period = GetPeriodName(mailPeriod),
        Translation = _translation
      };

      // A team id of 0 gets the same treatment as no team, so no subtitle is added.
      if (_teamId.HasValue && _teamId != 0)
      {
        model.Subtitle = await GetSubtitleAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);
      }

      // These three tables are always present. Their own Order values (1, 2 and 4) decide their
      // position after sorting, not this list order.
      var tables = new List<MailTemplateTableViewModel>
      {
          GetAttendanceDetailsTable(mailPeriod, currentDashboard, previousDashboard),
          GetWorktimeDetailsTable(mailPeriod, currentDashboard, previousDashboard),
          GetAverageWorkdayTable(mailPeriod, currentDashboard, previousDashboard)
      };

      // The top achievers table (Order 5) only makes sense when there are people to rank against
      // each other.
      if (multipleUsers)
      {
        tables.Add(GetTopAchieversTable(mailPeriod, currentDashboard, previousDashboard));
      }

      // The alerts table (Order 3) is only added if at least one of its row sources is enabled.
      // GetWorktimeAlertsTable adds rows for the enabled settings only.
      if (_appSettingsSnapshot.GetWorkTimeRequiredPresence().Enabled ||
          _appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
      {
        tables.Add(GetWorktimeAlertsTable(mailPeriod, currentDashboard, previousDashboard, multipleUsers));
      }

      // Sorting by Order places the optional alerts table between the worktime and average tables.
      // For example, the order 1, 2, 4, 5, 3 becomes 1, 2, 3, 4, 5.
      model.Tables = tables
          .OrderBy(a => a.Order)
          .ToArray();

      // All three groups cover only the current period. Applications and categories ask for at
      // most 10 entries. Tags are capped at 10 inside GetTopTagsAsync after merging.
      model.Groups = new[]
      {
          new MailTemplateGroupViewModel
          {
              // Applications and firms are requested together as one ranked list. The null
              // arguments leave the user, day-of-week and hour-of-day filters unset.
              Url = GetApplicationsUrl(mailPeriod.Current, serverUrl),
              Name = _translation.Mapper.GetValueOrDefault("groups.tracked.title"),
              Items = await GetTopGroupsAsync(new[] { ReportGroupType.Application, ReportGroupType.Firm }, new Date(mailPeriod.Current.Item1), new Date(mailPeriod.Current.Item2), null, 10, null, null, cancellationToken).ConfigureAwait(false)
          },
          new MailTemplateGroupViewModel
          {
              Url = GetTagsUrl(mailPeriod.Current, serverUrl),
              Name = _translation.Mapper.GetValueOrDefault("ManicTime/Tags"),
              Items = await GetTopTagsAsync(mailPeriod.Current, cancellationToken).ConfigureAwait(false)
          },
          new MailTemplateGroupViewModel
          {
              Url = GetCategoriesUrl(mailPeriod.Current, serverUrl),
              Name = _translation.Mapper.GetValueOrDefault("groups.categories.title"),
              Items = await GetTopCategoriesAsync(
                  mailPeriod.Current.Item1.ToString(_dateFormat),
                  mailPeriod.Current.Item2.ToString(_dateFormat),
                  null, 10, null, null, cancellationToken).ConfigureAwait(false)
          }
      };

      return model;
    }

    /// <summary>
    /// Produces the translated word for team followed by ": " and the team name. BuildAsync only
    /// calls it for a non-zero team id.
    /// </summary>
    async Task<string> GetSubtitleAsync(int teamId, CancellationToken cancellationToken)
    {
      var teamName = await GetTeamNameAsync(teamId, cancellationToken).ConfigureAwait(false);
      return (_translation.Mapper.GetValueOrDefault("links.team") + ": " + teamName);
    }

    /// <summary>
    /// Reads the team record and returns its name. GetAsync's result is used directly, so the team
    /// id must resolve to a team.
    /// </summary>
    async Task<string> GetTeamNameAsync(int teamId, CancellationToken cancellationToken)
    {
      var team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);
      return team.Name;
    }

    /// <summary>
    /// With no team (null or 0) the template is used as is. Otherwise "[team]" is replaced with the
    /// team name first, and then GetTitle fills "[range]". The result is cut to at most 512
    /// characters. For example, a 600-character subject keeps its first 512, while a 40-character
    /// subject is returned whole.
    /// </summary>
    async Task<string> GetSubjectAsync(MailPeriod period, CancellationToken cancellationToken)
    {
      string subject;

      if (!_teamId.HasValue || _teamId == 0)
      {
        subject = GetTitle(period, _subjectTemplate, false);
      }
      else
      {
        var teamName = await GetTeamNameAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);
        subject = GetTitle(period, _subjectTemplate.Replace("[team]", teamName), false);
      }

      return subject.Substring(0, Math.Min(subject.Length, 512));
    }

    /// <summary>
    /// Formats the current period as text and substitutes it for "[range]". Annual gives the
    /// translated lowercase year word plus the year number. Monthly gives the invariant full month
    /// name, a comma and the year. Weekly gives the translated week word and the first and last day
    /// in the form "ddd, MMM dd, yyyy", joined by " - ". isHeader only changes the Weekly
    /// separator, from a space to an HTML line break. Any other report type throws
    /// ArgumentException.
    /// </summary>
    string GetTitle(MailPeriod period, string subject, bool isHeader)
    {
      const string dateFormat = "ddd, MMM dd, yyyy";
      string range;

      switch (period.ReportType)
      {
        case MailReportType.Annual:
          range = $"{_translation.Mapper.GetValueOrDefault("yearLowercase")} {period.Current.Item1.Year}";
          break;

        case MailReportType.Monthly:
          // Invariant month names keep the English month spelling in the subject, whatever the
          // thread culture is.
          range = $"{period.Current.Item1.ToString("MMMM", DateTimeFormatInfo.InvariantInfo)}, {period.Current.Item1.Date.Year}";
          break;

        case MailReportType.Weekly:
          range = $"{_translation.Mapper.GetValueOrDefault("weekLowercase")}{(isHeader ? "<br/>" : " ")}{period.Current.Item1.ToString(dateFormat, DateTimeFormatInfo.InvariantInfo)} - {period.Current.Item2.ToString(dateFormat, DateTimeFormatInfo.InvariantInfo)}";
          break;

        default:
          throw new ArgumentException("Mail type not recognized.");
      }
      return subject.Replace("[range]", range);
    }

    /// <summary>
    /// Unlike GetTopGroupsAsync, the categories report takes its dates as pre-formatted strings, so
    /// the caller passes them in _dateFormat. A null report result becomes an empty array, so the
    /// group still renders with no items.
    /// </summary>
    async Task<MailTemplateGroupItemViewModel[]> GetTopCategoriesAsync(string from, string to,
        string[] userIds, int maxResultCount, string daysOfWeek, string hoursOfDay,
        CancellationToken cancellationToken)
    {
      var res = await _topGroupsReportService
          .GetCategoriesReportAsync(from, to, _teamId, userIds, maxResultCount, daysOfWeek, hoursOfDay, cancellationToken)
          .ConfigureAwait(false);
      // Each item gets the current decimal separator setting, which the item constructor uses for
      // its own formatting.
      return res?.Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator()))
          .ToArray() ?? Array.Empty<MailTemplateGroupItemViewModel>();
    }

    /// <summary>
    /// Converts the text filters for days and hours with AnalyticsService's parsers and asks for
    /// results from offset 0, up to maxResultCount. A null result becomes an empty array.
    /// </summary>
    async Task<MailTemplateGroupItemViewModel[]> GetTopGroupsAsync(ReportGroupType[] types,
        Date from, Date to, string[] userIds, int maxResultCount, string daysOfWeek, string hoursOfDay,
        CancellationToken cancellationToken)
    {
      var res = await _topGroupsReportService
          .GetReportAsync(types, _teamId, userIds, from, to,
              AnalyticsService.ParseDaysOfWeek(daysOfWeek),
              AnalyticsService.ParseHoursOfDay(hoursOfDay),
              startAt: 0,
              maxResultCount: maxResultCount,
              cancellationToken: cancellationToken)
          .ConfigureAwait(false);
      return res?.Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator())).ToArray()
          ?? Array.Empty<MailTemplateGroupItemViewModel>();
    }

    /// <summary>
    /// Turns one date range into a DashboardViewModel. It fetches the active-days report for the
    /// team, then hands the result to CreateFromResult together with the work-time settings.
    /// Expected hours are passed only when that setting is enabled, and null otherwise. The
    /// required presence start and end are passed as seconds adjusted by the day start shift, and
    /// the per-user overrides come from the custom work time settings.
    /// </summary>
    async Task<DashboardViewModel> GetDashboardViewModelAsync(Tuple<DateTime, DateTime> range,
        RangeService rangeService, CancellationToken cancellationToken)
    {
      var requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
      var expectedWorkHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
      var dayStartShift = _appSettingsSnapshot.GetDayStartShift();

      var result = await _activeDaysReport
          .GetAsync(range.Item1.ToString(_dateFormat), range.Item2.ToString(_dateFormat), _teamId,
              cancellationToken: cancellationToken)
          .ConfigureAwait(false);

      // Per-user expected presence and work hours are read from the same snapshot as the global
      // values, so the overrides and defaults come from one consistent settings state.
      var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(_appSettingsSnapshot);
      var expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(_appSettingsSnapshot);

      var dashboardViewModel = DashboardViewModel.CreateFromResult(result,
          expectedWorkHours.Enabled ? expectedWorkHours.Hours : (double?)null,
          _appSettingsSnapshot.GetGeneralFirstDayOfWeek(),
          requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
          requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
          dayStartShift,
          _appSettingsSnapshot.GetWorkTimeActiveTime().Source,
          rangeService,
          expectedPresenceByUser,
          expectedWorkHoursByUser);

      return dashboardViewModel;
    }

    /// <summary>
    /// Builds the top tags list for a range. It runs a tag report, reduces each tag combination to
    /// its first single tag, merges rows whose first tags differ only in case, and returns the 10
    /// largest by summed duration.
    /// </summary>
    async Task<MailTemplateGroupItemViewModel[]> GetTopTagsAsync(Tuple<DateTime, DateTime> dateRange, CancellationToken cancellationToken)
    {
      TagReportTotalBy tagReportTotalBy;
      // Daily and Weekly periods total by day and hours, Monthly by week. Every other type, Annual
      // included, falls back to day and hours.
      switch (_reportType)
      {
        case MailReportType.Daily:
        case MailReportType.Weekly:
          tagReportTotalBy = TagReportTotalBy.DayAndHours;
          break;
        case MailReportType.Monthly:
          tagReportTotalBy = TagReportTotalBy.Week;
          break;
        default:
          tagReportTotalBy = TagReportTotalBy.DayAndHours;
          break;
      }

      // The common query for firms and tags is scoped to the team, and is passed inside
      // GetTagsQuery so the tag report uses the same scope.
      var commonReportQuery =
        await _analyticsService.CreateReportQueryAsync(ReportGroupType.FirmsAndTags, _teamId, null, cancellationToken,
          false).ConfigureAwait(false);
      var reportResult = await _tagReports.GetAsync(new GetTagsQuery(
        dateRange.Item1.ToDate(),
        dateRange.Item2.ToDate(),
        null, null, null,
        tagReportTotalBy,
        null,
        commonReportQuery),
        cancellationToken).ConfigureAwait(false);

      // An empty report returns no items before the total is computed, so no percentage is ever
      // divided by a total built from zero rows.
      if (reportResult.Rows.Length == 0)
      {
        return Array.Empty<MailTemplateGroupItemViewModel>();
      }

      // The first column of each TotalSeconds entry is taken as that row's duration. TotalSeconds
      // and Rows are matched by index, so both are expected to have the same length and order.
      var total = reportResult.TotalSeconds.Sum(a => a[0]);
      return reportResult.Rows
        .Select((a, i) => new
        {
          TopTag = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a.Key)[0],
          Duration = reportResult.TotalSeconds[i][0]
        })
        .GroupBy(a => a.TopTag, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(a => a.Sum(c => c.Duration))
        .Select(a =>
        {
          // The percentage is this tag's share of the grand total, rounded to an integer. For
          // example, 1800 s out of 7200 s gives 25. The display value follows the decimal or
          // hours:minutes setting.
          var duration = a.Sum(c => c.Duration);

          return new MailTemplateGroupItemViewModel
          {
            DisplayName = a.Key,
            Percentage = Convert.ToInt32((double)duration / total * 100d),
            DisplayValue = FormatDuration(duration, _appSettingsSnapshot.GetDisplayDecimalSeparator(),
              _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal)
          };
        }).Take(10).ToArray();
    }

    /// <summary>
    /// Returns null for a null value, so a missing metric becomes an empty cell instead of "0".
    /// Otherwise it formats with a fixed number of decimals and the configured separator. A plus
    /// sign is added only for values above zero, because negatives already carry their own minus
    /// sign. The suffix is appended last. For example, 12.34 with separator ",", withSign and
    /// suffix "%" gives "+12,3%".
    /// </summary>
    string FormatDouble(double? value, string separator, bool withSign = false, string suffix = null,
        int decimals = 1)
    {
      if (!value.HasValue)
      {
        return null;
      }

      // A fresh NumberFormatInfo that overrides only the decimal separator, so the output does not
      // depend on the thread culture for that character.
      var nfi = new NumberFormatInfo
      {
        NumberDecimalSeparator = separator
      };

      var str = value.Value.ToString($"0.{new string('0', decimals)}", nfi);
      if (withSign && value.Value > 0)
      {
        str = "+" + str;
      }

      if (!string.IsNullOrEmpty(suffix))
      {
        str += suffix;
      }
      return str;
    }

    /// <summary>
    /// Formats seconds as a duration and returns null for null. In decimal mode, without
    /// alwaysShowMinutes, it gives hours with 2 decimals and an "h" suffix: 5400 s becomes "1.50h"
    /// with a "." separator. Otherwise it gives whole hours and two-digit minutes from absolute
    /// values, with the sign handled separately: 5400 s becomes "1:30", and -5400 s with withSign
    /// becomes "-1:30".
    /// </summary>
    string FormatDuration(long? duration, string separator, bool isDecimal, bool withSign = false, bool alwaysShowMinutes = false)
    {
      if (!duration.HasValue)
      {
        return null;
      }

      var t = TimeSpan.FromSeconds(duration.Value);
      if (isDecimal && !alwaysShowMinutes)
      {
        return FormatDouble(t.TotalHours, separator, withSign, "h", 2);
      }

      var minutes = Math.Abs(t.Minutes);
      // Absolute values are used so a negative span does not produce a minus sign on both parts.
      // The explicit sign is added below only when withSign is set.
      string str = $"{Math.Abs((int)t.TotalHours)}:{minutes.ToString("D2")}";

      if (withSign)
      {
        // Zero gets no sign. Positive values get "+" and negative ones "-". Without withSign a
        // negative duration appears unsigned, because both parts were made absolute.
        str = duration.Value > 0 ? "+" + str : duration.Value < 0 ? "-" + str : str;
      }

      return str;
    }

    /// <summary>
    /// Treats seconds as a time of day since midnight. For example, 30600 s gives "08:30" in
    /// 24-hour mode, or "8:30 AM" otherwise, with invariant AM/PM designators. Null yields null.
    /// </summary>
    string FormatTime(long? duration, bool hour24Format)
    {
      if (!duration.HasValue)
      {
        return null;
      }

      var t = TimeSpan.FromSeconds(duration.Value);
      if (hour24Format)
      {
        return t.ToString(@"hh\:mm");
      }

      // The span is turned into a DateTime from ticks, so only its time-of-day part is formatted
      // with the 12-hour pattern.
      var str = new DateTime(t.Ticks).ToString("h:mm tt", DateTimeFormatInfo.InvariantInfo);
      return str;
    }

    /// <summary>
    /// Lists users by descending day count. The first 5 appear as "Name (Nd)". If there are more
    /// users, the rest are collapsed into one line with their count and summed days. For example, 7
    /// users give 5 named lines plus one line for the other 2 with their combined days.
    /// </summary>
    string[] FormatUserNoOfDays(UserNoOfDays[] usersNoOfDays)
    {
      const int showFirst = 5;
      var items = usersNoOfDays.OrderByDescending(i => i.NoOfDays).ToArray();
      var result = items.Take(showFirst).Select(r => r.Name + " (" + FormatDays(r.NoOfDays, shortUnit: true) + ")").ToList();
      if (usersNoOfDays.Length > showFirst)
      {
        result.Add($"{items.Skip(showFirst).Count()} {_translation.Mapper.GetValueOrDefault("emailMessage.otherUsers")} ({FormatDays(items.Skip(showFirst).Sum(u => u.NoOfDays), shortUnit: true)})");
      }
      return result.ToArray();
    }

    /// <summary>
    /// Builds a link into the web app's hash route. groupBy=2, from and to use _dateFormat, and
    /// dayDate is today's server-local date. Trailing slashes are trimmed from the server URL so
    /// the "/#" separator is not doubled. A teamId parameter is added only when the team id is
    /// neither null nor 0. For example, team 3 appends "&amp;teamId=3".
    /// </summary>
    string GetUrl(string subUrl, Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        serverUrl.TrimEnd('/') + "/#" + subUrl + "?groupBy=2"
                               + "&from=" + timeRange.Item1.ToString(_dateFormat) + "&to=" + timeRange.Item2.ToString(_dateFormat)
                               + "&dayDate=" + DateTime.Today.ToString(_dateFormat)
                               + (_teamId is null or 0 ? "": $"&teamId={_teamId}");

    string GetAttendanceUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/attendance", timeRange, serverUrl);

    string GetOvertimeUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/overtime", timeRange, serverUrl);

    string GetStartEndUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/startEnd", timeRange, serverUrl);

    string GetDashboardUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/dashboard", timeRange, serverUrl);

    string GetUsageUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/usage", timeRange, serverUrl);

    string GetCategoriesUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/groups/categories", timeRange, serverUrl);

    string GetApplicationsUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/groups/applications", timeRange, serverUrl);

    string GetTagsUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/drill-down-tags", timeRange, serverUrl);

    string GetTotalHoursUrl(Tuple<DateTime, DateTime> timeRange, string serverUrl) =>
        GetUrl("/analytics/totalHours", timeRange, serverUrl);

    /// <summary>
    /// Formats a day count and returns null for null. The short unit uses "d" for both singular and
    /// plural. The long unit uses the translated words, each preceded by a space. The singular form
    /// is chosen when the absolute value is 1, so -1 also reads as one day. withSign prefixes "+"
    /// only for positive values. For example, 3 with the short unit and a sign gives "+3d".
    /// </summary>
    string FormatDays(int? value, bool withSign = false, bool shortUnit = false)
    {
      var output = shortUnit ? new[] { "d", "d" } :
          new[] { " " + _translation.Mapper.GetValueOrDefault("day"), " " + _translation.Mapper.GetValueOrDefault("days") };
      if (!value.HasValue)
      {
        return null;
      }

      var str = Math.Abs(value.Value) == 1 ? $"{value}{output[0]}" : $"{value}{output[1]}";
      if (withSign && value.Value > 0)
      {
        str = "+" + str;
      }

      return str;
    }

    /// <summary>
    /// Gives "1" followed by the singular lowercase user word for exactly one user, and the plural
    /// word for any other count, 0 included. Null gives null.
    /// </summary>
    string FormatUser(int? noOfUsers)
    {
      if (!noOfUsers.HasValue)
      {
        return null;
      }
      if (noOfUsers == 1)
      {
        return "1 " + _translation.Mapper.GetValueOrDefault("userLowercase");
      }
      return $"{noOfUsers} " + _translation.Mapper.GetValueOrDefault("usersLowercase");
    }

    /// <summary>
    /// Picks the translated labels for "in this", "this" and "previous" period according to the
    /// report type. Types without a case, Daily included, get the literal label "Period" in all
    /// three fields.
    /// </summary>
    MailTemplatePeriodText GetPeriodName(MailPeriod mailPeriod)
    {
      switch (mailPeriod.ReportType)
      {
        case MailReportType.Annual:
          return new MailTemplatePeriodText
          {
            InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisYear"),
            ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisYear"),
            PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousYear")
          };

        case MailReportType.Monthly:
          return new MailTemplatePeriodText
          {
            InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisMonth"),
            ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisMonth"),
            PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousMonth")
          };

        case MailReportType.Weekly:
          return new MailTemplatePeriodText
          {
            InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisWeek"),
            ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisWeek"),
            PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousWeek")
          };
      }
      return new MailTemplatePeriodText { InThisPeriod = "Period", ThisPeriod = "Period", PreviousPeriod = "Period" };
    }

    /// <summary>
    /// Builds the attendance table (Order 1): percent of workdays worked, workdays worked and
    /// workdays absent, for both periods and as a trend.
    /// </summary>
    MailTemplateTableViewModel GetAttendanceDetailsTable(MailPeriod mailPeriod, DashboardViewModel dashboard,
        DashboardViewModel lastDashboard)
    {
      var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
      var separator = _appSettingsSnapshot.GetDisplayDecimalSeparator();

      return new MailTemplateTableViewModel
      {
        Title = _translation.Mapper.GetValueOrDefault("attendance.title"),
        TitleUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
        Period = GetPeriodName(mailPeriod),
        Order = 1,
        Rows = new[]
          {
                new MailTemplateTableRowViewModel
                {
                    // PercentWorkdaysWorked works as a has-data flag throughout the tables. When
                    // it is null for a period, that period's cell and the trend are left null even
                    // if the day counts exist. TrendOk uses lifted nullable comparisons, so any
                    // null operand makes it false.
                    Title = _translation.Mapper.GetValueOrDefault("attendance.userAttendance"),
                    Current = FormatDouble(dashboard.PercentWorkdaysWorked, separator, false, "%"),
                    CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatDouble(lastDashboard.PercentWorkdaysWorked, separator, false, "%"),
                    PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDouble(dashboard.PercentWorkdaysWorked - lastDashboard.PercentWorkdaysWorked, separator, true, "%"),
                    TrendOk = dashboard.PercentWorkdaysWorked - lastDashboard.PercentWorkdaysWorked >= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("attendance.totalWorkdays"),
                    Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfWorkDaysWorked, shortUnit: true),
                    CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(lastDashboard.NoOfWorkDaysWorked, shortUnit: true),
                    PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                    Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null
                            ? null
                            : FormatDays(dashboard.NoOfWorkDaysWorked - lastDashboard.NoOfWorkDaysWorked, withSign: true, shortUnit: true),
                    TrendOk = dashboard.NoOfWorkDaysWorked - lastDashboard.NoOfWorkDaysWorked >= 0,
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("attendance.absentWorkdays"),
                    Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfWorkDaysNotWorked, shortUnit: true),
                    CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(lastDashboard.NoOfWorkDaysNotWorked, shortUnit: true),
                    PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                    Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfWorkDaysNotWorked - lastDashboard.NoOfWorkDaysNotWorked,
                            withSign: true, shortUnit: true),
                    TrendOk = dashboard.NoOfWorkDaysNotWorked - lastDashboard.NoOfWorkDaysNotWorked <= 0
                }
          }
      };
    }

    /// <summary>
    /// Builds the worktime table (Order 2). Total work hours always appear. When expected hours are
    /// enabled, three more rows are added: overtime percentage, total overtime and expected hours.
    /// Rows are then sorted by their own Order, so the overtime rows (0 and 1) come before total
    /// hours (2) and expected hours (3).
    /// </summary>
    MailTemplateTableViewModel GetWorktimeDetailsTable(MailPeriod mailPeriod, DashboardViewModel dashboard,
        DashboardViewModel lastDashboard)
    {
      var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
      var separator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
      var isDecimal = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
      var rowList = new List<MailTemplateTableRowViewModel>();

      rowList.Add(new MailTemplateTableRowViewModel
      {
        Title = _translation.Mapper.GetValueOrDefault("emailMessage.totalWorkHours"),
        Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.ActualWorkTime, separator, isDecimal),
        CurrentUrl = GetTotalHoursUrl(mailPeriod.Current, serverUrl),
        Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(lastDashboard.ActualWorkTime, separator, isDecimal),
        PreviousUrl = GetTotalHoursUrl(mailPeriod.Previous, serverUrl),
        Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.ActualWorkTime - lastDashboard.ActualWorkTime, separator, isDecimal, true),
        TrendOk = dashboard.ActualWorkTime - lastDashboard.ActualWorkTime >= 0,
        Order = 2
      });

      if (_appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
      {
        rowList.AddRange(new[]
        {
          new MailTemplateTableRowViewModel
          {
            // PercentHoursWorked minus 100 shows the signed deviation from the expected hours. For
            // example, 110 gives "+10.0%" and 95 gives "-5.0%".
            Title = _translation.Mapper.GetValueOrDefault("overtime.title") + " %",
            Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDouble(dashboard.PercentHoursWorked - 100, separator, true, "%"),
            CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
            Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDouble(lastDashboard.PercentHoursWorked - 100, separator, true, "%"),
            PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
            Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDouble(dashboard.PercentHoursWorked - lastDashboard.PercentHoursWorked, separator, true, "%"),
            TrendOk = dashboard.PercentHoursWorked - lastDashboard.PercentHoursWorked >= 0,
            Order = 0
          },
          new MailTemplateTableRowViewModel
          {
            Title = _translation.Mapper.GetValueOrDefault("overtime.totalOvertime"),
            Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.Overtime, separator, isDecimal, true),
            CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
            Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(lastDashboard.Overtime, separator, isDecimal, true),
            PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
            Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.Overtime - lastDashboard.Overtime, separator, isDecimal, true),
            TrendOk = dashboard.Overtime - lastDashboard.Overtime >= 0,
            Order = 1
          },
          new MailTemplateTableRowViewModel
          {
            Title = _translation.Mapper.GetValueOrDefault("emailMessage.expectedWorkHours"),
            Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.RequiredWorkTime, separator, isDecimal),
            CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
            Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(lastDashboard.RequiredWorkTime, separator, isDecimal),
            PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
            Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null :
            FormatDuration(dashboard.RequiredWorkTime - lastDashboard.RequiredWorkTime, separator, isDecimal, true),
            TrendOk = dashboard.RequiredWorkTime - lastDashboard.RequiredWorkTime >= 0,
            Order = 3
          }
        });
      }

      return new MailTemplateTableViewModel
      {
        Title = _translation.Mapper.GetValueOrDefault("dashboard.worktime"),
        TitleUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
        Period = GetPeriodName(mailPeriod),
        Rows = rowList
              .OrderBy(r => r.Order)
              .ToArray(),
        Order = 2
      };
    }

    /// <summary>
    /// Builds the work-time alerts table (Order 3). It adds a row for days below the expected hours
    /// when that setting is enabled, and rows for late arrival and early leave when required
    /// presence is enabled. With multiple users, each cell adds the number of affected users and a
    /// sub-list of the worst users from FormatUserNoOfDays. For every alert, fewer days counts as
    /// an improvement.
    /// </summary>
    MailTemplateTableViewModel GetWorktimeAlertsTable(MailPeriod mailPeriod, DashboardViewModel dashboard,
        DashboardViewModel lastDashboard, bool multipleUsers)
    {
      var rowList = new List<MailTemplateTableRowViewModel>();
      var requiredPresence = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
      var expectedWorkHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
      var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
      var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
      var separator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
      var isDecimal = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
      var is24HourFormat = _appSettingsSnapshot.GetDisplayHourFormat() == Shared.Display.DisplayHourFormat.H24;

      if (expectedWorkHours.Enabled)
      {
        // The cell values use the long translated day unit, while the trend uses the short "d"
        // unit. The expected-value subtitle appears only when custom work time can be updated or
        // no custom work time entries exist.
        rowList.Add(new MailTemplateTableRowViewModel
        {
          Title = _translation.Mapper.GetValueOrDefault("overview.worktimeLessThanExpected"),
          Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
            ? $"{_translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper()}: {FormatDuration(WorkTimeSettingsExtensions.ExpectedWorkHoursToSeconds(expectedWorkHours.Hours), separator, isDecimal)}"
            : null,
          Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfWorkedLessThanRequiredTimeDays) + (multipleUsers ? $" ({FormatUser(dashboard.NoOfWorkedLessThanRequiredTimeUsers)})" : ""),
          CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(dashboard.WorkedLessThanRequiredTimeDaysByUsers) : null,
          CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
          Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(lastDashboard.NoOfWorkedLessThanRequiredTimeDays) + (multipleUsers ? $" ({FormatUser(lastDashboard.NoOfWorkedLessThanRequiredTimeUsers)})" : ""),
          PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(lastDashboard.WorkedLessThanRequiredTimeDaysByUsers) : null,
          PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
          Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(
            dashboard.NoOfWorkedLessThanRequiredTimeDays - lastDashboard.NoOfWorkedLessThanRequiredTimeDays, withSign: true, shortUnit: true),
          TrendOk = dashboard.NoOfWorkedLessThanRequiredTimeDays - lastDashboard.NoOfWorkedLessThanRequiredTimeDays <= 0,
          AlignVertical = true
        });
      }

      if (requiredPresence.Enabled)
      {
        rowList.AddRange(new[]
        {
          new MailTemplateTableRowViewModel
          {
            // The expected start and end times are converted with the day start shift, the same
            // way the dashboards were built, so the subtitle matches the threshold used for
            // counting.
            Title = _translation.Mapper.GetValueOrDefault("startEnd.lateArrival"),
            Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
            ? $"{_translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper()}: {FormatTime(requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift), is24HourFormat)}"
            : null,
            Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfLateArrivalDays) + (multipleUsers ? $" ({FormatUser(dashboard.NoOfLateArrivalUsers)})" : ""),
            CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(dashboard.LateArrivalDaysByUsers) : null,
            CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
            Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(lastDashboard.NoOfLateArrivalDays) + (multipleUsers ? $" ({FormatUser(lastDashboard.NoOfLateArrivalUsers)})" : ""),
            PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(lastDashboard.LateArrivalDaysByUsers) : null,
            PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
            Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfLateArrivalDays - lastDashboard.NoOfLateArrivalDays, withSign: true, shortUnit: true),
            TrendOk = dashboard.NoOfLateArrivalDays - lastDashboard.NoOfLateArrivalDays <= 0,
            AlignVertical = true
          },
          new MailTemplateTableRowViewModel
          {
            Title = _translation.Mapper.GetValueOrDefault("startEnd.earlyLeave"),
            Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
            ? $"{_translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper()}: {FormatTime(requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift), is24HourFormat)}"
            : null,
            Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfEarlyLeaveDays) + (multipleUsers ? $" ({FormatUser(dashboard.NoOfEarlyLeaveUsers)})" : ""),
            CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(dashboard.EarlyLeaveDaysByUsers) : null,
            CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
            Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(lastDashboard.NoOfEarlyLeaveDays) + (multipleUsers ? $" ({FormatUser(lastDashboard.NoOfEarlyLeaveUsers)})" : ""),
            PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(lastDashboard.EarlyLeaveDaysByUsers) : null,
            PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
            Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDays(dashboard.NoOfEarlyLeaveDays - lastDashboard.NoOfEarlyLeaveDays, withSign: true, shortUnit: true),
            TrendOk = dashboard.NoOfEarlyLeaveDays - lastDashboard.NoOfEarlyLeaveDays <= 0,
            AlignVertical = true
          }
        });
      }

      return new MailTemplateTableViewModel
      {
        Title = _translation.Mapper.GetValueOrDefault("alerts.workTimeAlerts"),
        TitleUrl = GetDashboardUrl(mailPeriod.Current, _appSettingsSnapshot.GetActualServerUrl()),
        Period = GetPeriodName(mailPeriod),
        Rows = rowList.ToArray(),
        Order = 3
      };
    }

    /// <summary>
    /// Builds the average workday table (Order 4): start, end, duration, active, away and
    /// interruptions. Durations are always shown as hours:minutes (alwaysShowMinutes), whatever the
    /// decimal setting. An earlier start, a later end, longer work and active time, and less away
    /// time and fewer interruptions count as improvements.
    /// </summary>
    MailTemplateTableViewModel GetAverageWorkdayTable(MailPeriod mailPeriod, DashboardViewModel dashboard,
        DashboardViewModel lastDashboard)
    {
      var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
      var is24HourFormat = _appSettingsSnapshot.GetDisplayHourFormat() == Shared.Display.DisplayHourFormat.H24;
      var separator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
      var isDecimal = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;

      return new MailTemplateTableViewModel
      {
        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
        TitleUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
        Period = GetPeriodName(mailPeriod),
        Order = 4,
        Rows = new[]
          {
                new MailTemplateTableRowViewModel
                {
                    // The start and end rows are formatted even without attendance data. Their
                    // nulls come only from the dashboard values themselves, because FormatTime and
                    // FormatDuration return null for null input.
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgStartTime"),
                    Current = FormatTime(dashboard.AvgStartTime, is24HourFormat),
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatTime(lastDashboard.AvgStartTime, is24HourFormat),
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDuration(dashboard.AvgStartTime - lastDashboard.AvgStartTime, separator, isDecimal, true, true),
                    TrendOk = dashboard.AvgStartTime - lastDashboard.AvgStartTime <= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgEndTime"),
                    Current = FormatTime(dashboard.AvgEndTime, is24HourFormat),
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatTime(lastDashboard.AvgEndTime, is24HourFormat),
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDuration(dashboard.AvgEndTime - lastDashboard.AvgEndTime, separator, isDecimal, true, true),
                    TrendOk = dashboard.AvgEndTime - lastDashboard.AvgEndTime >= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                    Current = FormatDuration(dashboard.AvgDuration, separator, isDecimal, false, true),
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = FormatDuration(lastDashboard.AvgDuration, separator, isDecimal, false, true),
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                    Trend = FormatDuration(dashboard.AvgDuration - lastDashboard.AvgDuration, separator, isDecimal, true, true),
                    TrendOk = dashboard.AvgDuration - lastDashboard.AvgDuration >= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgActive"),
                    Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.AvgActive, separator, isDecimal, false, true),
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(lastDashboard.AvgActive, separator, isDecimal, false, true),
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                    Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.AvgActive - lastDashboard.AvgActive, separator, isDecimal, true, true),
                    TrendOk = dashboard.AvgActive - lastDashboard.AvgActive >= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgAway"),
                    Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.AvgAway, separator, isDecimal, false, true),
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(lastDashboard.AvgAway, separator, isDecimal, false, true),
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                    Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDuration(dashboard.AvgAway - lastDashboard.AvgAway, separator, isDecimal, true, true),
                    TrendOk = dashboard.AvgAway - lastDashboard.AvgAway <= 0
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("usage.avgInterruptions"),
                    Current = dashboard.PercentWorkdaysWorked == null ? null : FormatDouble(dashboard.AvgNoOfInteruptions, separator),
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.PercentWorkdaysWorked == null ? null : FormatDouble(lastDashboard.AvgNoOfInteruptions, separator),
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                    Trend = dashboard.PercentWorkdaysWorked == null || lastDashboard.PercentWorkdaysWorked == null ? null : FormatDouble(
                            dashboard.AvgNoOfInteruptions - lastDashboard.AvgNoOfInteruptions, separator, true),
                    TrendOk = dashboard.AvgNoOfInteruptions - lastDashboard.AvgNoOfInteruptions <= 0
                }
          }
      };
    }

    /// <summary>
    /// Builds the top achievers table (Order 5) with trends disabled. Each row names the leading
    /// person for the current and the previous period, plus a single-element sub-info array with
    /// that person's duration or time. The array element is null when no person is present.
    /// </summary>
    MailTemplateTableViewModel GetTopAchieversTable(MailPeriod mailPeriod, DashboardViewModel dashboard, DashboardViewModel lastDashboard)
    {
      var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
      var is24HourFormat = _appSettingsSnapshot.GetDisplayHourFormat() == Shared.Display.DisplayHourFormat.H24;
      var separator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
      var isDecimal = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;

      return new MailTemplateTableViewModel
      {
        TrendEnabled = false,
        Title = _translation.Mapper.GetValueOrDefault("dashboard.topAchivers"),
        TitleUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
        Period = GetPeriodName(mailPeriod),
        Order = 5,
        Rows = new[]
          {
                new MailTemplateTableRowViewModel
                {
                    // Null-conditional access leaves the name and the value null when the
                    // dashboard has no leader for this measure.
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.mostOnTheJob"),
                    Current = dashboard.MostOnTheJob?.Name,
                    CurrentSubInfo = new[] {FormatDuration(dashboard.MostOnTheJob?.Value, separator, isDecimal)},
                    CurrentUrl = GetTotalHoursUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.MostOnTheJob?.Name,
                    PreviousSubInfo = new[] {FormatDuration(lastDashboard.MostOnTheJob?.Value, separator, isDecimal)},
                    PreviousUrl = GetTotalHoursUrl(mailPeriod.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.leastIdle"),
                    Current = dashboard.LeastAway?.Name,
                    CurrentSubInfo = new[] {FormatDuration(dashboard.LeastAway?.Value, separator, isDecimal)},
                    CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.LeastAway?.Name,
                    PreviousSubInfo = new[] {FormatDuration(lastDashboard.LeastAway?.Value, separator, isDecimal)},
                    PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.earliestPerson"),
                    Current = dashboard.EarliestPerson?.Name,
                    CurrentSubInfo = new[] {FormatTime(dashboard.EarliestPerson?.Value, is24HourFormat)},
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.EarliestPerson?.Name,
                    PreviousSubInfo = new[] {FormatTime(lastDashboard.EarliestPerson?.Value, is24HourFormat)},
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                },
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("dashboard.latestToGoHome"),
                    Current = dashboard.LatestToGoHome?.Name,
                    CurrentSubInfo = new[] {FormatTime(dashboard.LatestToGoHome?.Value, is24HourFormat)},
                    CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                    Previous = lastDashboard.LatestToGoHome?.Name,
                    PreviousSubInfo = new[] {FormatTime(lastDashboard.LatestToGoHome?.Value, is24HourFormat)},
                    PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                }
          }
      };
    }
  }
}
