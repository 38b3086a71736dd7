using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.Extensions.Logging;
using System.Net.Mail;

namespace Oblatix.ManicTime.Server.Mailing
{
    public partial class Mailer
    {
        private readonly RazorViewToStringRenderer _viewRenderer;
        private readonly MailUrlBuilder _mailUrlBuilder;
        private readonly IUserService _userService;
        private readonly IMailSender _mailSender;

        private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
        private readonly ILogger<Mailer> _logger;

        private Mail CreateMail(string fromMailAddress, string fromDisplayName, string[] mailReciepients, string subject, string mailContent, IEnumerable<Attachment> attachments)
        {
            Mail mail = new Mail
            {
                From = new MailAddress(fromMailAddress, string.IsNullOrEmpty(fromDisplayName) ? fromMailAddress : fromDisplayName)
            };
            mailReciepients.Each(p => mail.To.Add(new MailAddress(p)));
            mail.Subject = subject;
            mail.HtmlContent = mailContent;
            attachments?.Each(a => mail.Attachments.Add(a));
            return mail;
        }

        private string GetFromMailAddressFromSettings()
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            string fromAddress = snapshot.GetEmailSmtpProviderId() == 0 ? snapshot.GetEmailFromAddress() : snapshot.GetEmailUsername();
            if (!string.IsNullOrEmpty(fromAddress))
            {
                return fromAddress;
            }
            return "noreply@mailer.example";
        }

        public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken = default)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration", 0, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
        {
            await SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "ManicTime Server - Password reset", 1, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken = default)
        {
            await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset", 1, cancellationToken, 0).ConfigureAwait(false);
        }

        private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, int passwordSetMailTemplateType, CancellationToken cancellationToken, int? passwordSetUrlType = null)
        {
            if (_mailSender == null)
                throw new InvalidOperationException("Mail cannot be sent: no mail sender is set up.");

            var passwordSetViewModel = new MailSetPasswordTemplateViewModel();
            passwordSetViewModel.SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret, passwordSetUrlType ?? passwordSetMailTemplateType);
            passwordSetViewModel.Subject = subject;
            passwordSetViewModel.SetPasswordType = passwordSetMailTemplateType;

            var fullMailContent = _viewRenderer.RenderViewToString(
                passwordSetViewModel.TemplateName,
                passwordSetViewModel
            );
            var mail = CreateMail(GetFromMailAddressFromSettings(), _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(), new[] { recipient }, passwordSetViewModel.Subject, fullMailContent, null);
            await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
        }

        private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending activation mail");

                if (userId != null)
                {
                    await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
