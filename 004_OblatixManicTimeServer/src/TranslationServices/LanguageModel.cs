namespace Oblatix.ManicTime.Server.TranslationServices
{
    /// <summary>A language that the web UI can be shown in: its code ("de") and its name in itself ("Deutsch").</summary>
    public class LanguageModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
