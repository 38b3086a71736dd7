/*
 * One mail table row. It shows the current and previous values, each with extra info lines and a
 * link, plus a trend and flags that set colour and layout.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplateTableRowViewModel
    {
        public string Title { get; set; }

        public string Subtitle { get; set; }

        public string Current { get; set; }

        public string[] CurrentSubInfo { get; set; }

        /// <summary>
        /// These flags are nullable, so a cell can be marked ok, not ok, or left unmarked.
        /// </summary>
        public bool? CurrentOk { get; set; }

        public string CurrentUrl { get; set; }

        public string Previous { get; set; }

        public string[] PreviousSubInfo { get; set; }

        public string PreviousUrl { get; set; }

        public bool? PreviousOk { get; set; }

        public string Trend { get; set; }

        public bool TrendOk { get; set; }

        public string TrendSubInfo { get; set; }

        public bool AlignVertical { get; set; }

        public int Order { get; set; }
    }
}
