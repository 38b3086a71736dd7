/*
 * Pairs a language code with the name displayed for it.
 */
namespace Oblatix.ManicTime.Server.TranslationServices
{
    public class LanguageModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
