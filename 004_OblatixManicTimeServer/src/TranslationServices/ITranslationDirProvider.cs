/*
 * Supplies the directories LanguagesEnumerator searches for translation JSON files.
 */
namespace Oblatix.ManicTime.Server.TranslationServices
{
    public interface ITranslationDirProvider
    {
        string[] GetDirs();
    }
}
