/*
 * Declares sending one mail asynchronously, with a flag for immediate delivery and a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Mailing
{
    public interface IMailSender
    {
        Task SendAsync(Mail mail, bool sendImmediately, CancellationToken cancellationToken);
    }
}
