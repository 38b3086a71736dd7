/*
 * A named group for the mail, with a link and its item rows.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplateGroupViewModel
    {
        public MailTemplateGroupItemViewModel[] Items { get; set; }

        public string Url { get; set; }

        public string Name { get; set; }
    }
}
