/*
 * The full model for the main report mail. It holds links, titles, day counts, period captions,
 * groups and tables, translations, and fixed display values.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplateViewModel : IMailTemplateViewModel
    {
        public string Subject { get; set; }

        public string ServerUrl { get; set; }

        public string DashboardUrl { get; set; }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public int WorkTotalDays { get; set; }

        public int WeekendDays { get; set; }

        public int WorkFreeDays { get; set; }

        public MailTemplatePeriodText Period { get; set; }

        public MailTemplateGroupViewModel[] Groups { get; set; }

        public MailTemplateTableViewModel[] Tables { get; set; }

        public Server.TranslationServices.Translation Translation { get; set; }

        public string TemplateName { get; } = "MailTemplate";

        /// <summary>
        /// NoValueCaption and WarningColor are public fields, so they can be reassigned, while
        /// OkColor is a read-only property.
        /// </summary>
        public string NoValueCaption = "N/A";

        public string OkColor { get; } = "#46a800";

        public string WarningColor = "#da2929";
    }
}
