namespace Oblatix.ManicTime.Server.TranslationServices
{
    public interface ITranslationDirProvider
    {
        /// <summary>The folders that hold translation files (<c>LANGUAGE.json</c>); a later one wins where two say the same.</summary>
        string[] GetDirs();
    }
}
