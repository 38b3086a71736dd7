namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>The model of a mail's Razor view (<see cref="TemplateName"/>).</summary>
    public interface IMailTemplateViewModel
    {
        string TemplateName { get; }

        string Subject { get; }
    }
}
