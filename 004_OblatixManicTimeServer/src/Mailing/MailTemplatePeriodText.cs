/*
 * Three captions for the report's periods, used in the mail text.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplatePeriodText
    {
        public string InThisPeriod { get; set; }

        public string ThisPeriod { get; set; }

        public string PreviousPeriod { get; set; }
    }
}
