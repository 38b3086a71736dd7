/*
 * Declares the template name and subject that every mail view model supplies.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public interface IMailTemplateViewModel
    {
        string TemplateName { get; }

        string Subject { get; }
    }
}
