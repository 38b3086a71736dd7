/*
 * A titled, ordered table of rows for the mail, with period captions.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplateTableViewModel
    {
        public string Title { get; set; }

        public string TitleUrl { get; set; }

        public MailTemplatePeriodText Period { get; set; }

        public MailTemplateTableRowViewModel[] Rows { get; set; }

        /// <summary>
        /// The trend column is on unless a builder turns it off.
        /// </summary>
        public bool TrendEnabled { get; set; } = true;

        public int Order { get; set; }
    }
}
