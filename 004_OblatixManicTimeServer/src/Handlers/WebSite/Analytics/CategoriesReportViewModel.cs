/*
 * Shapes a categories report: a flag for whether any categories exist, plus one row per category
 * with its color, hours and share.
 */
namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class CategoriesReportViewModel
    {
        public bool CategoriesDefined { get; set; }

        public CategoryReportViewModel[] Categories { get; set; }
    }

    public class CategoryReportViewModel
    {
        /// <summary>
        /// Not stored: the key is always the current DisplayName, so renaming a category changes
        /// its key as well.
        /// </summary>
        public string DisplayKey => DisplayName;

        public int DisplayKeyId { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public double TotalHours { get; set; }

        public double HourPercentage { get; set; }
    }
}
