/*
 * Enumerates the four periods a mailed report can cover.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public enum MailReportType
    {
        Daily,
        Weekly,
        Monthly,
        Annual
    }
}
