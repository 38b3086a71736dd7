/*
 * Holds per-group active-day data for a date range. Each group view model copies its identity,
 * average times and active days from a GetActiveTimeGroup. Callers must assign the work-day arrays
 * after construction, and the counts and absent days are derived from those arrays.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class ActiveDaysResult
    {
        public ActiveDaysGroupViewModel[] Groups { get; set; }
        public Date FromDate { get; set; }
        public Date ToDate { get; set; }
    }

    public class ActiveDaysGroupViewModel
    {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public TimeSpan? ActiveAverageStartTime { get; set; }
        public TimeSpan? ActiveAverageEndTime { get; set; }
        public GetActiveTimeDay[] ActiveDays { get; set; }
        public DateTime? FirstActivityDate { get; set; }
        public GetActiveTimeDay[] WorkedWorkDays { get; set; }
        public GetActiveTimeDay[] WorkedWorkFreeDays { get; set; }
        public DateTime[] AllWorkDays { get; set; }
        public bool WasEverActiveBeforeRange { get; set; }
   
        /// <summary>
        /// Reads the array directly, so WorkedWorkDays must be assigned before this is used.
        /// </summary>
        public int NoOfWorkingWorkDays => WorkedWorkDays.Length;
        
        public int NoOfWorkingWorkFreeDays => WorkedWorkFreeDays.Length;

        /// <summary>
        /// Returns the dates in AllWorkDays that have no worked work day on the same start date,
        /// and Except also drops duplicate dates. It throws if either array is still null, since
        /// the constructor leaves both unset.
        /// </summary>
        public DateTime[] AbsentDays => AllWorkDays.Except(WorkedWorkDays.Select(a=>a.Day.StartDateTime())).ToArray();

        public int NoOfAbsentDays => AbsentDays.Length;

        public ActiveDaysGroupViewModel(GetActiveTimeGroup activeTimeGroup)
        {
            GroupId = activeTimeGroup.GroupId;
            GroupName = activeTimeGroup.GroupName;
            ActiveAverageStartTime = activeTimeGroup.ActiveAverageStartTime;
            ActiveAverageEndTime = activeTimeGroup.ActiveAverageEndTime;
            ActiveDays = activeTimeGroup.ActiveDays;
        }
            
    }
}
