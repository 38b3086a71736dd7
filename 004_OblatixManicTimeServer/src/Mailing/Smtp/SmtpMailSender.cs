/*
 * Sends a mail over SMTP with MailKit, sending one message per recipient over a single connection.
 * A failure while connecting or logging in aborts the whole send. A failure for one recipient is
 * recorded and the loop moves on, unless the connection has dropped. At the end, all recorded
 * errors are thrown together in a MailSendException that also lists the recipients who did get the
 * mail, so a partial success stays visible to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Security;
using MimeKit;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing.Smtp
{
    public class SmtpMailSender : IMailSender
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IE _ie;

        public SmtpMailSender(GlobalAppSettings globalAppSettings, IE ie)
        {
            _globalAppSettings = globalAppSettings;
            _ie = ie;
        }

        public async Task SendAsync(Mail mail, bool sendImmediately, CancellationToken cancellationToken)
        {
            var settings = _globalAppSettings.GetSnapshot();
            var message = CreateMessage(mail);
            var sentTo = new List<MailAddress>();
            var errors = new List<Exception>();
            using var client = new MailKit.Net.Smtp.SmtpClient();
            try
            {
                var ssl = settings.GetEmailSslEnabled();
                // When no port is configured, SSL picks 465 and plain mode picks 25.
                var port = settings.GetEmailPort() ?? (ssl ? 465 : 25);
                // The security mode comes from the SSL flag and the port. SSL off gives None. SSL
                // on port 465 gives SslOnConnect, which is TLS from the first byte. SSL on any
                // other port, e.g. 587, gives StartTls, which upgrades the connection after
                // connecting.
                await client.ConnectAsync(settings.GetEmailHostName(), port,
                    !ssl ? SecureSocketOptions.None : port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, cancellationToken).ConfigureAwait(false);
                if (settings.GetEmailAuthEnabled())
                {
                    // If _ie.DOrNull returns null for the stored password, the send stops with
                    // InvalidOperationException. The catch below then wraps that exception like
                    // any other login error.
                    var password = _ie.DOrNull(settings.GetEmailPassword()) ?? throw new InvalidOperationException("The setting email.password is no encrypted password.");
                    await client.AuthenticateAsync(settings.GetEmailUsername(), password, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation propagates unwrapped. Any other connect or login error becomes a
                // MailSendException whose sent list is empty, since nothing has been sent yet.
                throw new MailSendException(new[] { e }, sentTo);
            }

            foreach (var recipient in mail.To)
            {
                // The same message object is reused for every recipient, so To is cleared first.
                // Each copy then names only its own recipient.
                message.To.Clear();
                message.To.Add(new MailboxAddress(recipient.DisplayName, recipient.Address));
                try
                {
                    await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
                    sentTo.Add(recipient);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    errors.Add(e);
                    // A failure that leaves the connection open counts as a problem with that
                    // recipient only. A dropped connection ends the loop, so the later recipients
                    // are neither sent nor given an error of their own.
                    if (!client.IsConnected) break;
                }
            }

            // The client sends a clean disconnect only while still connected. It does this before
            // any error is thrown, so the session is closed even on partial failure.
            if (client.IsConnected)
                await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            // sentTo tells the caller which recipients were reached before the errors.
            if (errors.Count > 0)
                throw new MailSendException(errors, sentTo);
        }

        /// <summary>
        /// Builds the shared message with sender, optional reply-to, HTML body and attachments, but
        /// without recipients. The send loop fills in To.
        /// </summary>
        private static MimeMessage CreateMessage(Mail mail)
        {
            var message = new MimeMessage { Subject = mail.Subject };
            message.From.Add(new MailboxAddress(mail.From.DisplayName, mail.From.Address));
            if (mail.ReplyTo != null)
                message.ReplyTo.Add(new MailboxAddress(mail.ReplyTo.DisplayName, mail.ReplyTo.Address));
            var body = new BodyBuilder { HtmlBody = mail.HtmlContent };
            foreach (var attachment in mail.Attachments)
            {
                // An inline attachment is an image of the HTML, named there by cid:ContentId.
                var part = attachment.IsInline
                    ? body.LinkedResources.Add(attachment.FileName, ContentType.Parse(attachment.ContentType))
                    : body.Attachments.Add(attachment.FileName, ContentType.Parse(attachment.ContentType));
                // The ContentId is set on both inline and ordinary attachments. The attachment's
                // FileName is the path that BodyBuilder reads the file from.
                part.ContentId = attachment.ContentId;
            }
            message.Body = body.ToMessageBody();
            return message;
        }
    }
}
