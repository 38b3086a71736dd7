/*
 * Turns a list of daily active-time rows into expected and actual work-time totals for the week,
 * month and year ending at a given day. CreateFromResult filters each array by period start only
 * and hands every slice to WorktimeService. The upper bound comes from the range the caller
 * queried. It also returns the start of each period and the end day as DateTime values.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard
{
    public class PersonalDashboardHeaderViewModel
    {
        public PersonalDashboardHeaderViewModel(int? expectedWorkTimeWeek, int? actualWorkTimeWeek, int? expectedWorkTimeMonth, int? actualWorkTimeMonth, int? expectedWorkTimeYear, int? actualWorkTimeYear, DateTime weekFrom, DateTime monthFrom, DateTime yearFrom, DateTime to)
        {
            ExpectedWorkTimeWeek = expectedWorkTimeWeek;
            ActualWorkTimeWeek = actualWorkTimeWeek;
            ExpectedWorkTimeMonth = expectedWorkTimeMonth;
            ActualWorkTimeMonth = actualWorkTimeMonth;
            ExpectedWorkTimeYear = expectedWorkTimeYear;
            ActualWorkTimeYear = actualWorkTimeYear;
            WeekFrom = weekFrom;
            MonthFrom = monthFrom;
            YearFrom = yearFrom;
            To = to;
        }

        public int? ExpectedWorkTimeWeek { get; private set; }
        public int? ActualWorkTimeWeek { get; private set; }
        public int? ExpectedWorkTimeMonth { get; private set; }
        public int? ActualWorkTimeMonth { get; private set; }
        public int? ExpectedWorkTimeYear { get; private set; }
        public int? ActualWorkTimeYear { get; private set; }
        public DateTime WeekFrom { get; private set; }
        public DateTime MonthFrom { get; private set; }
        public DateTime YearFrom { get; private set; }
        public DateTime To { get; private set; }

        /// <summary>
        /// workDays drives the expected totals and activeDays drives the actual totals; both are
        /// assumed to end at dayDate.
        /// </summary>
        public static PersonalDashboardHeaderViewModel CreateFromResult(Date dayDate, GetActiveTimeDay[] workDays, GetActiveTimeDay[] activeDays, int expectedUserWorkHoursInSeconds, DayOfWeek dayOfWeek, ActiveTimeSource activeTimeSource)
        {
            // Each slice is a deferred Where, so DaysInWeek and the others re-filter the arrays on
            // every call instead of caching.
            var expectedWorkTimeWeek = WorktimeService.GetExpectedWorkTime(DaysInWeek(dayDate, dayOfWeek, workDays), expectedUserWorkHoursInSeconds);
            var expectedWorkTimeMonth = WorktimeService.GetExpectedWorkTime(DaysInMonth(dayDate, workDays), expectedUserWorkHoursInSeconds);
            var expectedWorkTimeYear = WorktimeService.GetExpectedWorkTime(DaysInYear(dayDate, workDays), expectedUserWorkHoursInSeconds);
            var actualWorkTimeWeek = WorktimeService.GetTotalWorkTime(DaysInWeek(dayDate, dayOfWeek, activeDays), activeTimeSource);
            var actualWorkTimeMonth = WorktimeService.GetTotalWorkTime(DaysInMonth(dayDate, activeDays), activeTimeSource);
            var actualWorkTimeYear = WorktimeService.GetTotalWorkTime(DaysInYear(dayDate, activeDays), activeTimeSource);
            // The week start follows the configured first day. With Monday first and a Thursday
            // dayDate, the week begins on the Monday three days earlier.
            var weekFrom = dayDate.WeekStartDate(dayOfWeek);
            var monthFrom = dayDate.MonthStartDate();
            var yearFrom = dayDate.YearStartDate();

            return new PersonalDashboardHeaderViewModel(expectedWorkTimeWeek,
                actualWorkTimeWeek,
                expectedWorkTimeMonth,
                actualWorkTimeMonth,
                expectedWorkTimeYear,
                actualWorkTimeYear,
                weekFrom.StartDateTime(),
                monthFrom.StartDateTime(),
                yearFrom.StartDateTime(),
                dayDate.StartDateTime());
        }

        /// <summary>
        /// Only a lower bound is applied. When fed from a query that starts at the year start, a
        /// week beginning in the previous December contains only January days.
        /// </summary>
        private static IEnumerable<GetActiveTimeDay> DaysInYear(Date dayDate, GetActiveTimeDay[] result)
        {
            return result.Where(d => d.Day >= dayDate.YearStartDate());
        }

        private static IEnumerable<GetActiveTimeDay> DaysInMonth(Date dayDate, GetActiveTimeDay[] result)
        {
            return result.Where(d => d.Day >= dayDate.MonthStartDate());
        }

        private static IEnumerable<GetActiveTimeDay> DaysInWeek(Date dayDate, DayOfWeek dayOfWeek, GetActiveTimeDay[] result)
        {
            return result.Where(f => f.Day >= dayDate.WeekStartDate(dayOfWeek));
        }
    }
}
