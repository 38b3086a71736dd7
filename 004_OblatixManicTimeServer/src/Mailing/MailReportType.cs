namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>The period of a report mail.</summary>
    public enum MailReportType
    {
        Daily,
        Weekly,
        Monthly,
        Annual
    }
}
