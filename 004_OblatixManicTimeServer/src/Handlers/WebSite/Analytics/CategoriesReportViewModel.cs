namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    /// <summary>The hours by server folder; <see cref="CategoriesDefined"/> tells whether any folder exists.</summary>
    public class CategoriesReportViewModel
    {
        public bool CategoriesDefined { get; set; }

        public CategoryReportViewModel[] Categories { get; set; }
    }

    /// <summary>A server folder's hours and share of the hours of all folders.</summary>
    public class CategoryReportViewModel
    {
        /// <summary>The folder's name, which the folder routes take as its key.</summary>
        public string DisplayKey => DisplayName;

        public int DisplayKeyId { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public double TotalHours { get; set; }

        public double HourPercentage { get; set; }
    }
}
