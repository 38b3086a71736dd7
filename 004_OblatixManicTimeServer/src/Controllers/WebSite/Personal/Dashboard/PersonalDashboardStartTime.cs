/*
 * Holds one day's date paired with an integer start time for the personal dashboard.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard
{
    public class PersonalDashboardStartTime
    {
        public PersonalDashboardStartTime(DateTime date, int startTime)
        {
            Date = date;
            StartTime = startTime;
        }

        public DateTime Date { get; set; }
        public int StartTime { get; private set; }
    }
}
