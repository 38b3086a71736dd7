namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>The test mail of the mailing settings.</summary>
    public class MailTestTemplateViewModel : IMailTemplateViewModel
    {
        public string TemplateName { get; } = "MailTestTemplate";

        public string Subject { get; set; }

        public string ServerUrl { get; set; }

        public Server.TranslationServices.Translation Translation { get; set; }
    }
}
