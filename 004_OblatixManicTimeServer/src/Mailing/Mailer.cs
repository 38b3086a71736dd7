/*
 * Builds and sends the server's HTML report, test and password mails, and decides on each
 * scheduled run which yearly, monthly and weekly reports are due. A scheduler calls
 * SendMailsAsync, which walks every tenant when multitenancy is on (or runs once otherwise) and
 * hands each to SendMailsForTenantAsync. That method checks CanSend, reads the user's active-time
 * range, lets GetReportTypes pick due report types per configured report, renders mails through
 * Razor templates, sends those whose time of day has passed, and writes the new last-sent times
 * back to the settings. The other public methods render and send a single mail on demand and
 * update no report state.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using MailReportState = Oblatix.ManicTime.Server.Settings.EmailReportState;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Net.Mail;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>
    /// Holds no per-run state of its own; tenant and settings scope live in the injected accessors,
    /// so calls for different tenants must not overlap on one instance.
    /// </summary>
    public class Mailer
    {
        private readonly LastActiveTimeReport _lastActiveTimeReport;
        private readonly AnalyticsService _analyticsService;
        private readonly MailTemplateViewModelInstanceBuilder _mailTemplateViewModelBuilder;
        private readonly RazorViewToStringRenderer _viewRenderer;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly MailUrlBuilder _mailUrlBuilder;
        private readonly IUserService _userService;
        private readonly IMailSender _mailSender;

        private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ServerSettingsScopesAccessor _serverSettingsScopesAccessor;
        private readonly TenantScopeFactory _tenantScopeFactory;
        private readonly ILogger<Mailer> _logger;
        private readonly TenantAccessor _tenantAccessor;
        private readonly string _imagesFolder;
        private readonly TranslationCache _translationCache;

        public Mailer(
            LastActiveTimeReport lastActiveTimeReport,
            TranslationCache translationCache,
            AnalyticsService analyticsService,
            MailTemplateViewModelInstanceBuilder mailTemplateViewModelBuilder,
            RazorViewToStringRenderer viewRenderer,
            RangeServiceProvider rangeServiceProvider,
            MailUrlBuilder mailUrlBuilder,
            IUserService userService,
            IMailSender mailSender,
            Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings,
            ServerSettingsScopesAccessor serverSettingsScopesAccessor,
            TenantScopeFactory tenantScopeFactory,
            ILogger<Mailer> logger,
            TenantAccessor tenantAccessor)
        {
            _lastActiveTimeReport = lastActiveTimeReport;
            _analyticsService = analyticsService;
            _mailTemplateViewModelBuilder = mailTemplateViewModelBuilder;
            _viewRenderer = viewRenderer;
            _rangeServiceProvider = rangeServiceProvider;
            _mailUrlBuilder = mailUrlBuilder;
            _userService = userService;
            _mailSender = mailSender;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _serverSettingsScopesAccessor = serverSettingsScopesAccessor;
            _tenantScopeFactory = tenantScopeFactory;
            _logger = logger;
            _tenantAccessor = tenantAccessor;
            _translationCache = translationCache;
            // All inline images are resolved from an assets folder under the web content folder.
            _imagesFolder = Path.Combine(FileServer.ContentFolder, "assets");
        }

        /// <summary>
        /// Each enumeration yields a fresh inline logo attachment whose content id lets the
        /// rendered HTML embed the image instead of linking to it.
        /// </summary>
        private IEnumerable<Attachment> GetAttachments()
        {
            yield return new Attachment
            {
                ContentId = "logo",
                ContentType = MediaTypes.ImagePng,
                FileName = Path.Combine(_imagesFolder, "logo64-with-border.png"),
                IsInline = true
            };
        }

        /// <summary>
        /// Returns the earliest first-active day and the latest last-active day over the per-day
        /// groups of the current user's active time, or null when there is no activity.
        /// </summary>
        private async Task<Tuple<Date, Date>?> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
        {
            var reportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();

            var query = await _analyticsService
                .CreateReportQueryAsync(reportGroupTypes, null, null, cancellationToken)
                .ConfigureAwait(false);

            var getLastActiveTimeQuery = _analyticsService
                .CreateGetLastActiveTimeQuery(GroupByUnit.Day, query);

            var getLastActiveTimeGroups = await _lastActiveTimeReport.GetAsync(getLastActiveTimeQuery, cancellationToken).ConfigureAwait(false);

            // No groups means no recorded activity, and every Should-Send check treats a null
            // range as nothing to report.
            if (getLastActiveTimeGroups == null || getLastActiveTimeGroups.Length == 0)
            {
                return null;
            }

            // Groups can hold only one of the two times, so each side is filtered on its own
            // before taking Min and Max. Example: groups with first times on days 3 and 5 and last
            // times on days 4 and 6 give the range day 3 to day 6.
            var firstActiveTimes = getLastActiveTimeGroups.Where(a => a.FirstActiveTime.HasValue).Select(a => a.FirstActiveTime!.Value).ToArray();
            var lastActiveTimes = getLastActiveTimeGroups.Where(a => a.LastActiveTime.HasValue).Select(a => a.LastActiveTime!.Value).ToArray();
            if (!firstActiveTimes.Any() || !lastActiveTimes.Any())
            {
                return null;
            }
            return Tuple.Create(new Date(firstActiveTimes.Min()), new Date(lastActiveTimes.Max()));
        }

        /// <summary>
        /// Due when the yearly report is selected, no yearly mail went out yet this calendar year,
        /// and activity started in the previous year or earlier. Example: in year Y with first
        /// activity in Y-1 and last send in Y-1, it returns true once; after the send stamps a date
        /// in Y, it returns false until Y+1.
        /// </summary>
        private bool ShouldSendAnnualMail(MailReportState lastSent, bool isReportSelected, Tuple<Date, Date>? activeTimeRange)
        {
            if (!isReportSelected)
            {
                return false;
            }

            bool hasMailNotBeenSentThisYear =
                !lastSent.YearlyLastSent.HasValue ||
                lastSent.YearlyLastSent.Value.Year < Date.Today.Year;

            int lastYear = Date.Today.Year - 1;
            bool hasUserDataForLastYear = activeTimeRange != null && activeTimeRange.Item1.Year <= lastYear;

            bool shouldSend = hasMailNotBeenSentThisYear && hasUserDataForLastYear;
            return shouldSend;
        }

        /// <summary>
        /// Due when the monthly report is selected, the last monthly send falls in an earlier month
        /// than now, and the first activity lies before the first day of the current month, so a
        /// user who started this month gets nothing yet.
        /// </summary>
        private bool ShouldSendMonthlyMail(MailReportState lastSent, bool isReportSelected, Tuple<Date, Date>? activeTimeRange)
        {
            if (!isReportSelected)
            {
                return false;
            }

            var now = DateTime.Now;
            bool hasMailNotBeenSentThisMonth =
                !lastSent.MonthlyLastSent.HasValue ||
                lastSent.MonthlyLastSent.Value.GetMonthFirstDate() < now.GetMonthFirstDate();

            // Item1 is the earliest active day, so this only says some activity predates this
            // month.
            bool hasUserDataForLastMonth = activeTimeRange != null && activeTimeRange.Item1 < new Date( now.Year, now.Month, 1);

            bool shouldSend = hasMailNotBeenSentThisMonth && hasUserDataForLastMonth;
            return shouldSend;
        }

        /// <summary>
        /// Weeks start on the configured first day of week, so the same pair of dates can count as
        /// one week or two depending on that setting.
        /// </summary>
        private bool ShouldSendWeeklyMail(MailReportState lastSent, bool isReportSelected, Tuple<Date, Date>? activeTimeRange, DayOfWeek firstDayOfWeek)
        {
            if (!isReportSelected)
            {
                return false;
            }

            // The week start of today must be strictly later than the week start of the last send.
            // Example with Monday as first day: a send on Tuesday followed by a check on the next
            // Monday compares two different week starts and sends again; a check on Friday of the
            // same week does not.
            bool hasMailNotBeenSentThisWeek =
                !lastSent.WeeklyLastSent.HasValue ||
                (Date.Today.WeekStartDate(firstDayOfWeek) > new Date(lastSent.WeeklyLastSent.Value).WeekStartDate(firstDayOfWeek) && Date.Today.Year >= lastSent.WeeklyLastSent.Value.Year);

            // The year test lets any activity from an earlier year count even when week starts
            // straddle the turn of the year.
            bool hasUserDataForLastWeek = activeTimeRange != null && (activeTimeRange.Item1.Year < Date.Today.Year || activeTimeRange.Item1.WeekStartDate(firstDayOfWeek) < Date.Today.WeekStartDate(firstDayOfWeek));

            bool shouldSend = hasMailNotBeenSentThisWeek && hasUserDataForLastWeek;
            return shouldSend;
        }

        /// <summary>
        /// Renders the template once and returns a single mail addressed to all recipients
        /// together; every mail built here carries the inline logo.
        /// </summary>
        private Mail[] GenerateMailMessages(string fromMailAddress, string fromDisplayName, string[] mailRecipients, IMailTemplateViewModel viewModel)
        {
            var fullMailContent = _viewRenderer.RenderViewToString(viewModel.TemplateName, viewModel);
            return new Mail[]
            {
                CreateMail(fromMailAddress, fromDisplayName, mailRecipients, viewModel.Subject, fullMailContent, GetAttachments()),
            };
        }

        /// <summary>
        /// An empty display name falls back to the address itself. The MailAddress constructor
        /// throws on a malformed recipient, and that exception reaches the caller.
        /// </summary>
        private Mail CreateMail(string fromMailAddress, string fromDisplayName, string[] mailRecipients, string subject, string mailContent, IEnumerable<Attachment> attachments)
        {
            Mail mail = new Mail
            {
                From = new MailAddress(fromMailAddress, string.IsNullOrEmpty(fromDisplayName) ? fromMailAddress : fromDisplayName)
            };
            mailRecipients.Each(p => mail.To.Add(new MailAddress(p)));
            mail.Subject = subject;
            mail.HtmlContent = mailContent;
            // Null attachments are allowed, which the password mails rely on to go out without the
            // logo.
            attachments?.Each(a => mail.Attachments.Add(a));
            return mail;
        }

        /// <summary>
        /// Sending is skipped in demo mode, when no email settings exist, when no reports are
        /// configured, or when the current day is a work-free day for the shared range service.
        /// </summary>
        private bool CanSend(RangeService rangeService)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            if (snapshot.DemoEnabled())
            {
                return false;
            }

            if (snapshot.GetEmail() == null)
            {
                return false;
            }

            if (!snapshot.GetEmailReportingReports().Any())
            {
                return false;
            }

            if (rangeService.IsWorkFreeDay(DateTime.Now))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The range service is created once and shared by every tenant in this run, so work-free
        /// days come from a single source.
        /// </summary>
        public async Task SendMailsAsync(CancellationToken cancellationToken)
        {
            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                foreach (var user in users)
                {
                    // Each user is a tenant; the scope is disposed before the next user so
                    // settings and tenant lookups never leak across users.
                    using (_tenantScopeFactory.Create(user.UserId))
                    {
                        // Settings resolve from the global scope plus this user's scope, which is
                        // what makes the snapshots read inside SendMailsForTenantAsync
                        // user-specific.
                        _serverSettingsScopesAccessor.Scopes = new SettingsScope[]
                        {
                            Shared.AppSettings.SettingsScope.Global,
                            new Shared.AppSettings.SettingsScope("User", user.UserId.ToString())
                        };
                        await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Catches and logs every failure, so one tenant's error never stops the loop over the
        /// remaining tenants.
        /// </summary>
        private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
        {
            try
            {
                if (!CanSend(rangeService))
                {
                    return;
                }

                // A mutable copy of the stored states, later merged with the changed entries and
                // written back as a whole.
                List<MailReportState> states = new List<MailReportState>(_globalAppSettings.GetSnapshot().GetEmailReportingStateReports());

                var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken)
                    .ConfigureAwait(false);

                bool pendingChanges = false;
                // Mails are rendered for every due report type before any time check, so a mail
                // skipped below is rendered again on the next run.
                var mailMessages = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken).ConfigureAwait(false);
                Dictionary<string, MailReportState> modifiedStates = new Dictionary<string, MailReportState>();
                foreach (var item in mailMessages)
                {
                    // Item1 is the mail, Item2 the report settings, Item3 the state shared by all
                    // mails of that report, Item4 the report type.
                    var emailTime = item.Item2.TimeOfDay;
                    var emailDateTime = DateTime.Now;

                    // don't send mail unless the time has passed for the user
                    if (emailDateTime.TimeOfDay < new TimeSpan(emailTime.Hours, emailTime.Minutes, 0))
                    {
                        // Skipped mails leave their state untouched, so a later run retries them.
                        // Seconds are ignored: a report set for 08:30 is skipped at 08:29:59 and
                        // sent from 08:30:00 on.
                        continue;
                    }

                    try
                    {
                        await _mailSender.SendAsync(item.Item1, false, cancellationToken).ConfigureAwait(false);
                    }
                    catch (MailSendException mse)
                    {
                        // A partial failure still counts as sent when at least one recipient got
                        // the mail; only a total failure is retried later.
                        _logger.LogError(mse, $"Error sending mail for tenant '{_tenantAccessor.Tenant?.UserId}'.");
                        if (!mse.SuccessfullySentTo.Any())
                        {
                            continue;
                        }
                    }

                    // All report types of one report share one state object, so the dictionary
                    // keeps a single entry per report id while each type stamps its own last-sent
                    // field.
                    if (!modifiedStates.ContainsKey(item.Item3.Id))
                    {
                        modifiedStates.Add(item.Item3.Id, item.Item3);
                    }
                    SetMailReportSettingLastSavedDate(modifiedStates[item.Item3.Id], item.Item4, DateTime.Now);
                    pendingChanges = true;
                }

                if (pendingChanges)
                {
                    // Replaces stored entries by id; states created fresh for reports that had
                    // none have no stored match to remove.
                    states.RemoveRange(modifiedStates.Values.Select(mr => states.SingleOrDefault(p => p.Id == mr.Id)));
                    states.AddRange(modifiedStates.Values);

                    IGlobalAppSettingsUpdater updater;
                    if (_multitenancySettings.Enabled)
                    {
                        // With multitenancy the updater follows the user scopes set in
                        // SendMailsAsync; otherwise the state is saved in the global scope.
                        updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                    }

                    using (updater)
                    {
                        updater.SetEmailReportingStateReports(states.ToArray());
                        // The commit ignores cancellation so mails that already went out are still
                        // recorded and not resent.
                        await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error sending mails for tenant '{_tenantAccessor.Tenant?.UserId}'.");
            }
        }

        /// <summary>
        /// Provider id 0 uses the configured from address, any other provider uses the SMTP
        /// username; when the chosen value is empty a fixed fallback address is used.
        /// </summary>
        private string GetFromMailAddressFromSettings()
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            string fromAddress = snapshot.GetEmailSmtpProviderId() == 0 ? snapshot.GetEmailFromAddress() : snapshot.GetEmailUsername();
            if (!string.IsNullOrEmpty(fromAddress))
            {
                return fromAddress;
            }
            return "noreply@mailer.example";
        }

        /// <summary>
        /// Reads every report's settings from one snapshot and returns one tuple per generated
        /// mail, pairing it with the report, its state and the report type that produced it.
        /// </summary>
        private async Task<Tuple<Mail, EmailReport, MailReportState, MailReportType>[]> GenerateMailMessagesWithMailReportAsync(Tuple<Date, Date>? activeTimeRange, CancellationToken cancellationToken)
        {
            var today = DateTime.Now;
            var generatedMailCollection = new List<Tuple<Mail, EmailReport, MailReportState, MailReportType>>();
            var snapshot = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek();
            var fromDisplayName = snapshot.GetEmailFromDisplayName();
            var emailReports = snapshot.GetEmailReportingReports();
            var emailReportStates = snapshot.GetEmailReportingStateReports();
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
            foreach (var emailReport in emailReports)
            {
                // Reports without stored state get a new state with the same id, so every check
                // treats them as never sent.
                var emailStateWithSameId = emailReportStates.SingleOrDefault(p => p.Id == emailReport.Id) ?? new MailReportState { Id = emailReport.Id };
                MailReportType[] reportTypes = GetReportTypes(emailStateWithSameId, emailReport, activeTimeRange, firstDayOfWeek);
                foreach (var rt in reportTypes)
                {
                    // A team id of 0 is passed on as null; the period is not forced, so the
                    // builder is asked for the regular period ending before today.
                    var viewModel = await _mailTemplateViewModelBuilder.BuildAsync(today, rt, emailReport.TeamId == 0 ? null : emailReport.TeamId, false, emailReport.Subject, translation, cancellationToken).ConfigureAwait(false);
                    var mailMessageCollection = GenerateMailMessages(GetFromMailAddressFromSettings(), fromDisplayName, emailReport.Recipients, viewModel)
                        .Select(a => Tuple.Create(a, emailReport, emailStateWithSameId, rt));
                    generatedMailCollection.AddRange(mailMessageCollection);
                }
            }
            return generatedMailCollection.ToArray();
        }

        /// <summary>
        /// Yearly, monthly and weekly are checked independently, so one run can return up to three
        /// types for the same report.
        /// </summary>
        private MailReportType[] GetReportTypes(MailReportState? lastSent, EmailReport emailReport, Tuple<Date, Date>? activeTimeRange, DayOfWeek firstDayOfWeek)
        {
            List<MailReportType> types = new List<MailReportType>();
            if (ShouldSendAnnualMail(lastSent, emailReport.IsYearlySelected, activeTimeRange))
            {
                types.Add(MailReportType.Annual);
            }
            if (ShouldSendMonthlyMail(lastSent, emailReport.IsMonthlySelected, activeTimeRange))
            {
                types.Add(MailReportType.Monthly);
            }
            if (ShouldSendWeeklyMail(lastSent, emailReport.IsWeeklySelected, activeTimeRange, firstDayOfWeek))
            {
                types.Add(MailReportType.Weekly);
            }
            return types.ToArray();
        }

        /// <summary>
        /// On-demand send that ignores schedules and writes no last-sent state. Recipients are
        /// newline-separated, and each report type produces its own mail.
        /// </summary>
        public async Task SendMailAsync(DateTime currentDate, string recipients, int? teamId, bool forceCurrentPeriod, string subjectTemplate, CancellationToken cancellationToken, params MailReportType[] reportTypes)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var fromDisplayName = snapshot.GetEmailFromDisplayName();
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
            foreach (var rt in reportTypes)
            {
                var viewModel = await _mailTemplateViewModelBuilder.BuildAsync(currentDate, rt, teamId, forceCurrentPeriod, subjectTemplate, translation, cancellationToken).ConfigureAwait(false);
                var mailMessageCollection = GenerateMailMessages(GetFromMailAddressFromSettings(), fromDisplayName, recipients.Split("\n"), viewModel);
                foreach (var mail in mailMessageCollection)
                {
                    await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sends a template-based test mail with the server URL and translated subject to
        /// newline-separated recipients, without touching any report state.
        /// </summary>
        public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken = default)
        {
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
            var viewModel = new MailTestTemplateViewModel
            {
                ServerUrl = _mailUrlBuilder.GetServerUrl(),
                Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
                Translation = translation
            };
            var mailMessageCollection = GenerateMailMessages(GetFromMailAddressFromSettings(), _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(), recipients.Split("\n"), viewModel);

            foreach (var mail in mailMessageCollection)
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Template type 0 renders the registration variant, and the set-password URL uses the same
        /// type.
        /// </summary>
        public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken = default)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration", 0, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
        {
            // No user id is passed, so the outcome of this send is only logged and never recorded
            // on a user.
            await SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "ManicTime Server - Password reset", 1, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken = default)
        {
            // Uses the reset template (type 1) but the type-0 set-password URL, via the optional
            // URL type override.
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset", 1, cancellationToken, 0).ConfigureAwait(false);
        }

        private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, int passwordSetMailTemplateType, CancellationToken cancellationToken, int? passwordSetUrlType = null)
        {
            var passwordSetViewModel = new MailSetPasswordTemplateViewModel();
            // The URL type defaults to the template type unless the caller overrides it.
            passwordSetViewModel.SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret, passwordSetUrlType ?? passwordSetMailTemplateType);
            passwordSetViewModel.Subject = subject;
            passwordSetViewModel.SetPasswordType = passwordSetMailTemplateType;

            var fullMailContent = _viewRenderer.RenderViewToString(
                passwordSetViewModel.TemplateName,
                passwordSetViewModel
            );
            // Password mails carry no attachments, so the logo is not embedded.
            var mail = CreateMail(GetFromMailAddressFromSettings(), _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(), new[] { recipient }, passwordSetViewModel.Subject, fullMailContent, null);
            await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Never rethrows: a success clears the user's stored mail error and a failure records the
        /// mail subject as that error, but only when a user id is known.
        /// </summary>
        private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending activation mail");

                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Mutates the shared state object in place; the caller merges it into the list it saves.
        /// Report types other than the three cases leave the state unchanged.
        /// </summary>
        private void SetMailReportSettingLastSavedDate(MailReportState emailReportSetting, MailReportType emailReportType, DateTime currentDate)
        {
            switch (emailReportType)
            {
                case MailReportType.Weekly:
                    emailReportSetting.WeeklyLastSent = currentDate;
                    break;
                case MailReportType.Monthly:
                    emailReportSetting.MonthlyLastSent = currentDate;
                    break;
                case MailReportType.Annual:
                    emailReportSetting.YearlyLastSent = currentDate;
                    break;
            }
        }
    }
}
