/*
 * Builds leave-of-absence data for the leave and attendance pages by joining leave records with
 * their users and leave types, then shaping the result per user, per team or per calendar year.
 * Most public methods first turn request parameters into a LeaveQuery, either through
 * CreateLeaveQueryAsync or as a fixed single-user year range. They then load the matching leaves
 * through GetWithUserAndTypeAsync. Finally they ask a range service, obtained from the provider on
 * each call, for work days, weekend days and work-free days to count or chart the leaves.
 * CreateAttendanceLegendData works only on view items that callers have already built, and no
 * state is kept between calls beyond the injected services.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Leave;

public class LeaveControllerService
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly IUserDatabase _userDatabase;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;

    public LeaveControllerService(TeamDatabase teamDatabase, RangeServiceProvider rangeServiceProvider, LeaveService leaveService, IUserDatabase userDatabase, LeaveTypeDatabase leaveTypeDatabase)
    {
        _teamDatabase = teamDatabase;
        _rangeServiceProvider = rangeServiceProvider;
        _leaveService = leaveService;
        _userDatabase = userDatabase;
        _leaveTypeDatabase = leaveTypeDatabase;
    }

    /// <summary>
    /// Loads one leave and resolves its user and type separately. The user query excludes users
    /// marked as deleted, so First() throws when the leave belongs to such a user. The leave type
    /// is asserted non-null.
    /// </summary>
    public async Task<LeaveWithUserAndDateTime> GetWithUserAsync(int id, CancellationToken cancellationToken)
    {
        var leave = await _leaveService.GetAsync(id, cancellationToken).ConfigureAwait(false);
        var user = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(new[] { leave.UserId }), cancellationToken).ConfigureAwait(false);
        var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

        return new LeaveWithUserAndDateTime(leave.Id, user.First(), leaveType!, leave.From.ToDateTime(), leave.To.ToDateTime(), 0);
    }

    public async Task<LeaveWithUserAndDateTime[]> GetWithUserAndTypeAsync(LeaveQuery query, CancellationToken cancellationToken)
    {
        // When the query names users, only those are loaded; otherwise every user is loaded, so
        // the Single lookup below has a candidate for any leave.
        var users = query.UserIds?.Any() == true
            ? await _userDatabase.GetUsersAsync(cancellationToken, query.UserIds!).ConfigureAwait(false)
            : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        // All leave types are loaded once and matched in memory rather than fetched per leave.
        var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        var leaves = await _leaveService.GetAsync(query, cancellationToken).ConfigureAwait(false);

        // Single throws if a leave's user or leave type is missing from the loaded sets, or
        // appears more than once. A null result from the leave service is passed through as null.
        return leaves?.Select(a => new LeaveWithUserAndDateTime(a.Id, users.Single(c => c.UserId == a.UserId), leaveTypes.Single(d => d.Id == a.LeaveTypeId), a.From.ToDateTime(), a.To.ToDateTime(), 0)).ToArray();
    }

    /// <summary>
    /// Resolves which user ids to query, in order of precedence. A team id wins and yields that
    /// team's members. A single "0" entry means the current user. Otherwise each entry is parsed as
    /// an id, taking the text before the first semicolon, so "42;abc" becomes 42 and a non-numeric
    /// entry throws. An empty array means everyone: distinct members of all teams when grouping by
    /// team, otherwise all users. A null array gives no ids.
    /// </summary>
    private async Task<LeaveQuery> CreateLeaveQueryAsync(int? teamId, string[] userIds, int currentUserId, DateOnly from, DateOnly to, GroupByUnit groupByUnit)
    {
        int[] ids;

        if (teamId is not null)
        {
            var team = await _teamDatabase.GetAsync(teamId.Value, CancellationToken.None).ConfigureAwait(false);
            ids = team.Members.Select(a => a.UserId).ToArray();
        }
        else
        {
            if (userIds?.Length == 1 && userIds[0] == "0")
            {
                ids = new[]
                {
                    currentUserId
                };
            }
            else if (userIds?.Length > 0)
            {
                ids = userIds.Select(a => a.Contains(";") ? int.Parse(a.Split(";").First()) : int.Parse(a)).ToArray();
            }
            else if (userIds?.Length == 0)
            {
                if (groupByUnit == GroupByUnit.Team)
                {
                    var teams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
                    ids = teams.SelectMany(a => a.Members).Select(a => a.UserId).Distinct().ToArray();
                }
                else
                {
                    var users = await _userDatabase.GetAllUsersAsync(CancellationToken.None).ConfigureAwait(false);
                    ids = users.Select(a => a.UserId).ToArray();
                }
            }
            else
            {
                ids = Array.Empty<int>();
            }
        }

        return new LeaveQuery(ids, from, to);
    }

    public async Task<LeaveByGroup[]> CreateDataForAttendanceDetailsAsync(int? teamId, string[] userIds, int currentUserId, DateOnly from, DateOnly to, GroupByUnit groupByUnit)
    {
        var query = await CreateLeaveQueryAsync(teamId, userIds, currentUserId, from, to, groupByUnit).ConfigureAwait(false);
        var leaves = await GetWithUserAndTypeAsync(query, CancellationToken.None).ConfigureAwait(false);

        // Leaves are grouped per user so that each group can be turned into one LeaveByGroup, or
        // merged into its teams below.
        var leavesGroupedByUser = leaves.GroupBy(a => a.User).ToArray();

        var rangeService = await _rangeServiceProvider.CreateAsync(CancellationToken.None).ConfigureAwait(false);

        // Per-user groups with no leave work days in the from..to range are dropped.
        var leavesByGroups = leavesGroupedByUser
            .Select(a => LeaveByGroup.CreateFromResult(a.ToArray(), a.Key.UserId.ToString(), a.Key.Username, a.Key.DisplayName, rangeService, from.ToDate(), to.ToDate()))
            .Where(a => a.LeaveWorkDays.Length > 0)
            .ToArray();

        // In team mode the per-user result is discarded and one group is built for every team,
        // including teams with no leave. A user in several teams contributes their leaves to each
        // of them.
        if (groupByUnit == GroupByUnit.Team)
        {
            var teams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);

            var leavesByTeams = new List<LeaveByGroup>();

            foreach (var team in teams)
            {
                var leavesByTeam = leavesGroupedByUser.Where(a => team.Members.Any(c => c.UserId == a.Key.UserId)).SelectMany(a => a).ToArray();

                leavesByTeams.Add(LeaveByGroup.CreateFromResult(leavesByTeam, team.TeamId.ToString(), team.Name, team.Name, rangeService, from.ToDate(), to.ToDate()));
            }

            return leavesByTeams.ToArray();
        }

        return leavesByGroups;
    }

    public async Task<AttendanceLegend> CreatePersonalLeaveLegendDataAsync(int year, int userId)
    {
        // A year of 0 means the current UTC year, and the range covers the whole year from 1
        // January to 31 December.
        var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
        var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

        var legend = new AttendanceLegend();

        var leaves = await GetWithUserAndTypeAsync(new LeaveQuery(new[] { userId }, from, to), CancellationToken.None).ConfigureAwait(false);
        var rangeService = await _rangeServiceProvider.CreateAsync(CancellationToken.None).ConfigureAwait(false);
        legend.WeekendsCount = rangeService.GetWeekendDays(from.ToDate(), to.ToDate()).Length;
        legend.WorkFreeDaysCount = rangeService.GetWorkFreeDays(from.ToDate(), to.ToDate()).Length;

        // For each leave type, sums the work-day counts of every leave over its full From..To
        // span, which is not clipped to the year. For example, two leaves of 3 and 2 work days
        // give a total of 5.
        legend.Types = leaves.GroupBy(a => a.LeaveType).Select(a => new LeaveByTypeTotalWorkDays(a.Key, a.Sum(c => rangeService.GetWorkDays(c.From.ToDate(), c.To.ToDate(), false).Length))).ToArray();

        return legend;
    }

    public async Task<LeaveWithUserAndDateTime[]> GetForUsersAsync(int? teamId, string[] userIds, int currentUserId, GroupByUnit groupByUnit, CancellationToken cancellationToken)
    {
        // The minimum and maximum dates make the query cover leaves of any date for the resolved
        // users.
        var query = await CreateLeaveQueryAsync(teamId, userIds, currentUserId, DateOnly.MinValue, DateOnly.MaxValue, groupByUnit).ConfigureAwait(false);
        return await GetWithUserAndTypeAsync(query, cancellationToken).ConfigureAwait(false);
    }

    public AttendanceLegend CreateAttendanceLegendData(AttendanceDetailsViewModelItem[] attendanceDetailsViewModelItems)
    {
        var legend = new AttendanceLegend();

        foreach (var attendanceDetailsViewModelItem in attendanceDetailsViewModelItems)
        {
            // Absent users are counted only on ordinary work days, while active users are counted
            // on every day. Null user entries match neither status.
            legend.AbsentDaysCount += attendanceDetailsViewModelItem.Users.Count(a => a?.AttendanceStatus == AttendanceStatus.Absent && !attendanceDetailsViewModelItem.IsWeekend && !attendanceDetailsViewModelItem.IsWorkFreeDay);
            legend.ActiveDaysCount += attendanceDetailsViewModelItem.Users.Count(a => a?.AttendanceStatus == AttendanceStatus.Active);
            legend.WeekendsCount += attendanceDetailsViewModelItem.IsWeekend ? 1 : 0;
            legend.WorkFreeDaysCount += attendanceDetailsViewModelItem.IsWorkFreeDay ? 1 : 0;
        }

        // Leave types are taken only from days that are neither weekends nor work-free days,
        // matching the absent count above.
        var types = attendanceDetailsViewModelItems.Where(a => a.LeaveTypesWithUsers != null && !a.IsWeekend && !a.IsWorkFreeDay).SelectMany(a => a.LeaveTypesWithUsers).ToArray();

        if (types.Any())
        {
            var groupTypes = types.GroupBy(a => a?.Type);
            legend.Types = CreateTypes(groupTypes);
        }

        return legend;
    }

    private LeaveByTypeTotalWorkDays[] CreateTypes(IEnumerable<IGrouping<LeaveType?, LeaveTypeWithUsernames?>> groupTypes)
    {
        // Each group's leave type is read from its first element, and its total is the number of
        // user-days. For example, a type with 2 users on one day and 3 on another totals 5.
        return groupTypes.Select(d => new
                {
                    group = d,
                    first = d.First()
                })
                .Select(f => new LeaveByTypeTotalWorkDays(f.first!.Type!, f.group.Sum(c => c!.Usernames.Length)))
                .ToArray();
    }

    /// <summary>
    /// With team grouping, a single user gets the first group, and several users get one unnamed
    /// group holding every group's leave work days. Otherwise the group is found by id, with the
    /// text after a semicolon stripped as in CreateLeaveQueryAsync. SingleOrDefault throws if two
    /// groups share that id.
    /// </summary>
    public LeaveByGroup? GetLeavesByGroup(LeaveByGroup[] leavesByGroups, bool isSingleUser, GroupByUnit groupByUnit, string groupId)
    {
        if (groupByUnit == GroupByUnit.Team && isSingleUser)
        {
            return leavesByGroups.FirstOrDefault();
        }

        if (groupByUnit == GroupByUnit.Team && !isSingleUser)
        {
            return new LeaveByGroup() { LeaveWorkDays = leavesByGroups.SelectMany(a => a.LeaveWorkDays).ToArray() };
        }

        return leavesByGroups.SingleOrDefault(a => a.GroupId == (groupId.Contains(';') ? groupId.Split(";").First() : groupId));
    }

    public async Task<LeaveChartViewModel> GetUserChartDataAsync(int year, int currentUserId, CancellationToken cancellationToken)
    {
        var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
        var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        // This call recomputes the same year range from the year argument, so a year of 0 resolves
        // to the current year here as well.
        var leaves = await GetLeavesForYearForCurrentUserAsync(year, currentUserId, cancellationToken).ConfigureAwait(false);

        // Leaves are filtered again to the current user before building the chart.
        var data = LeaveChartViewModel.CreateFromResult(leaves.Where(a => a.User.UserId == currentUserId).ToArray(), rangeService, from.ToDate(), to.ToDate());

        var weekendAndWorkFreeDays = await GetWeekendsAndWorkFreeDaysAsync(from, to, cancellationToken).ConfigureAwait(false);

        // Weekend and work-free items are appended after the leave items rather than merged into
        // them by date.
        data.Items = data.Items.Concat(weekendAndWorkFreeDays).ToArray();

        return data!;
    }

    /// <summary>
    /// Weekend items set the third constructor flag and work-free items set the second. A date
    /// returned by both range-service calls therefore produces two items.
    /// </summary>
    public async Task<LeaveChartViewModelItem[]> GetWeekendsAndWorkFreeDaysAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        var weekendAndWorkFreeDaysData = new List<LeaveChartViewModelItem>();

        var weekendDays = rangeService.GetWeekendDays(from.ToDate(), to.ToDate());
        weekendAndWorkFreeDaysData.AddRange(weekendDays.Select(a => new LeaveChartViewModelItem(a.Date, false, true, null)));

        var workFreeDays = rangeService.GetWorkFreeDays(from.ToDate(), to.ToDate());
        weekendAndWorkFreeDaysData.AddRange(workFreeDays.Select(a => new LeaveChartViewModelItem(a.Date, true, false, null)));

        return weekendAndWorkFreeDaysData.ToArray();
    }

    public async Task<LeaveWithUserAndDateTime[]> GetLeavesForYearForCurrentUserAsync(int year, int currentUserId, CancellationToken cancellationToken)
    {
        var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
        var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

        var leaves = await GetWithUserAndTypeAsync(new LeaveQuery(new[] { currentUserId }, from, to), cancellationToken).ConfigureAwait(false);
        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        // The with-expression copies each leave record with NoOfWorkingDays set to the number of
        // work days between its From and To dates.
        return leaves.Select(a => a with
        {
            NoOfWorkingDays = rangeService.GetWorkDays(a.From.ToDate(), a.To.ToDate(), false).Length
        }).ToArray();
    }

    public async Task<LeavesByDate[]> GetLeavesForWorkTimeForCurrentUserAsync(Date from, Date to, int currentUserId, CancellationToken cancellationToken)
    {
        var leaves = await GetWithUserAndTypeAsync(new LeaveQuery(new[] { currentUserId }, from.ToDateOnly(), to.ToDateOnly()), cancellationToken).ConfigureAwait(false);
        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        // Each leave is expanded into per-date entries by LeavesByDate.CreateFromResult, which
        // receives the requested from and to bounds.
        return leaves.SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, from, to)).ToArray();
    }
}
