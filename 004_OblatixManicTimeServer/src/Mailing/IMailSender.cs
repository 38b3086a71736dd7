using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>Sends mail (by SMTP or a web mailer, as MailingStartupService chooses by the mailing settings).</summary>
    public interface IMailSender
    {
        /// <param name="sendImmediately">True for a mail that a user waits for (a test mail, an activation or reset), false for the scheduled reports.</param>
        Task SendAsync(Mail mail, bool sendImmediately, CancellationToken cancellationToken);
    }
}
