/*
 * Sends a mail by posting it as one JSON document to the configured mailing URL instead of
 * speaking SMTP. Attachments are read from disk and embedded as base64, with only the file-name
 * part of their path sent. Any failure other than cancellation, including a non-success HTTP
 * status, becomes a MailSendException that reports no recipients as sent, because the call
 * succeeds or fails as a whole.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing.Web
{
    public class WebMailSender : IMailSender
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IHttpClientFactory _httpClientFactory;

        public WebMailSender(GlobalAppSettings globalAppSettings, IHttpClientFactory httpClientFactory)
        {
            _globalAppSettings = globalAppSettings;
            _httpClientFactory = httpClientFactory;
        }

        public async Task SendAsync(Mail mail, bool sendImmediately, CancellationToken cancellationToken)
        {
            // The JSON is built before the try, so an unreadable attachment file throws its IO
            // exception directly rather than as a MailSendException.
            var json = new JObject
            {
                ["from"] = Address(mail.From),
                ["replyTo"] = Address(mail.ReplyTo),
                ["to"] = new JArray(mail.To.Select(Address)),
                ["subject"] = mail.Subject,
                ["htmlContent"] = mail.HtmlContent,
                ["sendImmediately"] = sendImmediately,
                ["attachments"] = new JArray(mail.Attachments.Select(a => new JObject
                {
                    ["contentId"] = a.ContentId,
                    ["contentType"] = a.ContentType,
                    ["fileName"] = Path.GetFileName(a.FileName),
                    ["isInline"] = a.IsInline,
                    ["content"] = Convert.ToBase64String(File.ReadAllBytes(a.FileName)),
                })),
            };
            try
            {
                // A client is created from the factory for each send and disposed afterwards.
                using var client = _httpClientFactory.CreateClient();
                using var response = await client.PostAsync(_globalAppSettings.GetSnapshot().MailingUrl(),
                    new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
                // A non-success status throws HttpRequestException here, which the catch then
                // wraps.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                throw new MailSendException(new[] { e }, Array.Empty<MailAddress>());
            }
        }

        /// <summary>
        /// A null address, such as a mail without ReplyTo, is written as JSON null rather than left
        /// out.
        /// </summary>
        private static JToken Address(MailAddress address) =>
            address == null ? JValue.CreateNull() : new JObject { ["address"] = address.Address, ["displayName"] = address.DisplayName };
    }
}
