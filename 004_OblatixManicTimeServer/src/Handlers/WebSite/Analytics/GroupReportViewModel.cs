/*
 * Turns one group's report result into a display row. The constructors copy key, name, color,
 * hours and folder from the result, and the four-argument one also adds the group's share of a
 * total. GroupInfo carries only a title.
 */
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class GroupReportViewModel
    {
        public GroupReportViewModel()
        {
        }

        public GroupReportViewModel(GroupReportResult result, int? folderId, ReportGroupType type, double totalHours)
            : this(result, folderId, type)
        {
            // The share is a fraction, not a percent: 3 hours of 12 gives 0.25. A zero or negative
            // total gives 0 instead of dividing.
            HourPercentage = totalHours > 0 ? result.TotalHours / totalHours : 0;
        }

        public GroupReportViewModel(GroupReportResult result, int? folderId, ReportGroupType type)
        {
            DisplayKey = result.Key;
            DisplayName = result.Name;
            Color = result.Color;
            GroupType = type;
            TotalHours = result.TotalHours;
            FolderId = folderId;
        }

        public string DisplayKey { get; set; }

        public int? DisplayKeyId { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public ReportGroupType GroupType { get; set; }

        public double TotalHours { get; set; }

        public double HourPercentage { get; set; }

        public int? FolderId { get; set; }
    }

    public class GroupInfo
    {
        public string Title { get; set; }
    }
}
