/*
 * Builds the view models behind the leave reports from leaves already joined with their users.
 * LeaveByGroup lists one person's leave work days inside an optional date window.
 * LeaveChartViewModel turns leaves into one chart item per date plus per-type header totals. Both
 * take the RangeService passed in, which supplies the work days and per-date entries they build
 * on.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Leave
{
    public class AttendanceLegend
    {
        public LeaveByTypeTotalWorkDays[] Types { get; set; }
        public int ActiveDaysCount { get; set; }
        public int AbsentDaysCount { get; set; }
        public int WeekendsCount { get; set; }
        public int WorkFreeDaysCount { get; set; }
    }

    public class LeaveByGroup
    {
        public string GroupId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public DateTime[] LeaveWorkDays { get; set; }

        public static LeaveByGroup CreateFromResult(LeaveWithUserAndDateTime[] leaves, string id, string username, string displayName, Handlers.WebSite.Analytics.RangeService rangeService, Shared.Date? fromDate, Shared.Date? toDate)
        {
            // Each leave is clipped to the window before its work days are taken. A leave from 1
            // to 10 March with fromDate 5 March yields work days from 5 to 10 March. Days of
            // overlapping leaves are added again, not merged.
            List<DateTime> result = new();
            foreach (var leave in leaves)
            {
                result.AddRange(rangeService.GetWorkDays(fromDate.HasValue ? Shared.Date.Max(leave.From.ToDate(), fromDate.Value) : leave.From.ToDate(), toDate.HasValue ? Shared.Date.Min(leave.To.ToDate(), toDate.Value) : leave.To.ToDate(), false));
            }

            return new LeaveByGroup { GroupId = id, Username = username, DisplayName = displayName, LeaveWorkDays = result.ToArray() };
        }
    }

    public class LeaveChartViewModel
    {
        public LeaveChartViewModelHeaderItem[] HeaderItems { get; set; }
        public LeaveChartViewModelItem[] Items { get; set; }

        public static LeaveChartViewModel CreateFromResult(LeaveWithUserAndDateTime[] leaves, global::Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.RangeService rangeService, Shared.Date fromDate, Shared.Date toDate)
        {
            var leavesByDates = leaves
                .SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate))
                .ToArray();
            // GroupBy keeps the order in which each date first appears, so items follow the order
            // of the expanded leaves, not a sorted calendar.
            var dateGroups = leavesByDates
                .GroupBy(a => a.Date)
                .ToArray();

            var leaveTypeGroups =
                leavesByDates
                    .GroupBy(a => a.Type)
                    .ToArray();

            List<LeaveChartViewModelItem> items = new();
            foreach (var dateGroup in dateGroups)
            {
                // The weekend and work-free flags are read from the first entry of the date, since
                // every entry in the group shares that date.
                var first = dateGroup.First();
                items.Add(new LeaveChartViewModelItem(first.Date, first.IsWorkFreeDay, first.IsWeekend, GetLeaveTypesWithUsers(dateGroup.GroupBy(a => a.Type?.Name))));
            }

            // Totals count entries, not distinct dates. If two people each give one entry of the
            // same type on one weekday, that type gets TotalDays 2 and TotalWorkdays 2.
            var headerItems = leaveTypeGroups.Select(a => new LeaveChartViewModelHeaderItem
            {
                Type = a.Key,
                TotalDays = a.Count(),
                TotalWeekendsDays = a.Count(c => c.IsWeekend),
                TotalWorkFreeDays = a.Count(d => d.IsWorkFreeDay),
                TotalWorkdays = a.Count(f => !f.IsWeekend && !f.IsWorkFreeDay)
            }).ToArray();

            return new LeaveChartViewModel { HeaderItems = headerItems, Items = items.ToArray() };
        }

        private static LeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IEnumerable<IGrouping<string, LeavesByDate>> leavesByTypeName)
        {
            List<LeaveTypeWithUsernames> result = new();
            foreach (var group in leavesByTypeName)
            {
                var first = group.First();
                // Within one type name, only entries whose color matches the first entry's color
                // supply names. A second type with the same name but another color adds no users
                // to this list.
                result.Add(new LeaveTypeWithUsernames(first.Type, group.Where(g => g.Type?.Color == first.Type?.Color).Select(i => i.DisplayName).ToArray()));
            }

            return result.ToArray();
        }

    }

    public class LeaveChartViewModelHeaderItem
    {
        public LeaveType Type { get; set; }
        public int TotalDays { get; set; }
        public int TotalWorkdays { get; set; }
        public int TotalWorkFreeDays { get; set; }
        public int TotalWeekendsDays { get; set; }
    }
}
