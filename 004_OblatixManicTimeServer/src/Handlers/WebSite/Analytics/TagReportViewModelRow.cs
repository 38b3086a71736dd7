/*
 * Plain data rows for a tag report. Each row carries a tag's name, color, total and per-slot
 * hours, plus a nested breakdown per label with hours and percentages.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	public class TagReportViewModelRowLabelHours
	{
		public string Name { get; set; }
		public string Key { get; set; }
		public double[] HoursPercent { get; set; }
		public double[] Hours { get; set; }
		public double TotalHoursPercent { get; set; }
		public double TotalHours { get; set; }
	}

	public class TagReportViewModelRow
	{
		public string Name { get; set; }
		public string Color { get; set; }
		public double TotalHours { get; set; }
		public double[] Hours { get; set; }
		public string LastKey { get; set; }
		public bool IsLast { get; set; }
		public TagReportViewModelRowLabelHours[] LabelsHours { get; set; }
	}
}
