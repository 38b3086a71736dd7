/*
 * Builds one attendance row per active-days group, subtracting leave days from worked and absent
 * work days. For ShowAll and User grouping it then appends rows for users who appear only in the
 * leave data, and it can filter the rows by attendance kind. Leave data is fetched once up front
 * and matched to each group through the leave service. The row sequence stays deferred until the
 * final ToArray, so those per-group lookups run during that call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class AttendanceViewModelItem
    {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int ActiveWorkdayCount { get; set; }
        public int AbsentWorkdayCount { get; set; }
        public int ActiveWorkFreeDayCount { get; set; }
        public int LeaveWorkdaysCount { get; set; }
        public int TotalWorkdayCount { get; set; }

        public static async Task<AttendanceViewModelItem[]> CreateFromResult(Date fromDate, Date toDate,
            ActiveDaysResult activeDaysResult, Date[] workFreeDays, int attendanceFilter, int? teamId,
            string[] userIds,
            int currentUserId,
            GroupByUnit groupByUnit, LeaveControllerService leaveControllerService, DateTime[] workDays
        )
        {
            // A null userIds array does not count as a single user. In the single-user case leaves
            // are loaded even under category grouping, and the attendance filter below is skipped.
            bool isSingleUser = userIds?.Length == 1;

            var leavesByUsers = Array.Empty<LeaveByGroup>();
            // Under category grouping with several users, leaves stay empty, so every leave count
            // below is 0 and no days are subtracted.
            if (groupByUnit != GroupByUnit.Category || isSingleUser)
            {
                leavesByUsers = await leaveControllerService.CreateDataForAttendanceDetailsAsync(teamId,
                        userIds, currentUserId,
                        fromDate.ToDateOnly(),
                        toDate.ToDateOnly(), groupByUnit)
                    .ConfigureAwait(false);
            }

            var result = activeDaysResult.Groups.Select(a =>
            {
                var leavesByUser = leaveControllerService.GetLeavesByGroup(leavesByUsers, isSingleUser, groupByUnit,
                    a.GroupId);

                // A day that was both worked and on leave counts as leave, not active: worked days
                // {Mon, Tue} with leave {Tue} give ActiveWorkdayCount 1. Absent days are reduced
                // by leave in the same way, except under ShowAll, where all absent days are
                // counted.
                return new AttendanceViewModelItem
                {
                    GroupId = a.GroupId,
                    GroupName = a.GroupName,
                    ActiveWorkdayCount = 
                        a.WorkedWorkDays.Select(g => g.Day.StartDateTime()).Except(leavesByUser?.LeaveWorkDays ?? Array.Empty<DateTime>()).ToArray().Length, 
                    AbsentWorkdayCount = groupByUnit==GroupByUnit.ShowAll? a.AbsentDays.Length : (a.AbsentDays.Except(leavesByUser?.LeaveWorkDays ?? Array.Empty<DateTime>()).ToArray().Length),
                    ActiveWorkFreeDayCount = a.NoOfWorkingWorkFreeDays,
                    LeaveWorkdaysCount = (groupByUnit != GroupByUnit.Category || isSingleUser
                        ? leavesByUser?.LeaveWorkDays?.Length
                        : 0) ?? 0,
                    TotalWorkdayCount = workDays.Length
                };
            });

            if (groupByUnit is GroupByUnit.ShowAll or GroupByUnit.User)
            {
                //concat leaves of users that are missing from the active days result
                var userIdsFromActiveDaysResult = activeDaysResult.Groups.Select(a =>
                    a.GroupId.Contains(";") ? a.GroupId.Split(";").First() : a.GroupId).ToArray();
                // Group ids may carry a ';' suffix, so only the part before the first ';' is
                // compared with leave group ids; for example, "7;x" matches leave group "7". Users
                // who have only leave get zero activity counts and the full work-day total.
                result = result.Concat(
                    leavesByUsers.Where(a => !userIdsFromActiveDaysResult.Contains(a.GroupId)).Select(a =>
                        new AttendanceViewModelItem
                        {
                            GroupId = a.GroupId,
                            GroupName = a.DisplayName,
                            ActiveWorkdayCount = 0,
                            AbsentWorkdayCount = 0,
                            ActiveWorkFreeDayCount = 0,
                            LeaveWorkdaysCount = (groupByUnit != GroupByUnit.Category || isSingleUser
                                ? a?.LeaveWorkDays?.Length
                                : -1).GetValueOrDefault(),
                            TotalWorkdayCount = workDays.Length
                        }));
            }


            if (!isSingleUser)
            {
                // Code 0 keeps rows with active work days, 1 keeps rows with absent work days and
                // 2 keeps rows with leave days. Any other value keeps all rows, and the appended
                // leave-only rows are filtered as well.
                result = attendanceFilter switch
                {
                    1 => result.Where(a => a.AbsentWorkdayCount > 0),
                    0 => result.Where(a => a.ActiveWorkdayCount > 0),
                    2 => result.Where(a => a.LeaveWorkdaysCount > 0),
                    _ => result
                };
            }

            // Enumerating the sequence here runs the per-group leave lookups and all the Except
            // calls.
            return result.ToArray();

        }
    }
}
