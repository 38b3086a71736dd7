using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    /// <summary>A row of the usage report: a group (or a server folder) with its hours and its share of the report's hours.</summary>
    public class GroupReportViewModel
    {
        public GroupReportViewModel()
        {
        }

        public GroupReportViewModel(GroupReportResult result, int? folderId, ReportGroupType type, double totalHours)
            : this(result, folderId, type)
        {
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

        /// <summary>The group's key (a server folder's name).</summary>
        public string DisplayKey { get; set; }

        /// <summary>A server folder's id.</summary>
        public int? DisplayKeyId { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public ReportGroupType GroupType { get; set; }

        public double TotalHours { get; set; }

        public double HourPercentage { get; set; }

        /// <summary>The server folder that holds the group; null when none does.</summary>
        public int? FolderId { get; set; }
    }

    /// <summary>The title of groups picked by their keys.</summary>
    public class GroupInfo
    {
        public string Title { get; set; }
    }
}
