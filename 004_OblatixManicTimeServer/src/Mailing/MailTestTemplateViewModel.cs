/*
 * View model for the test mail: it always uses the template name MailTestTemplate and carries a
 * settable subject, server URL and translation.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTestTemplateViewModel : IMailTemplateViewModel
    {
        public string TemplateName { get; } = "MailTestTemplate";

        public string Subject { get; set; }

        public string ServerUrl { get; set; }

        public Server.TranslationServices.Translation Translation { get; set; }
    }
}
