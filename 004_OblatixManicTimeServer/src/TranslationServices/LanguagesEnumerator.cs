/*
 * Lists the available languages from the names of JSON files in the provider's existing
 * directories, plus the configured default translation. A name is kept only when
 * TranslationService.IsLanguage accepts it. Duplicates are removed ignoring case, and the result
 * is sorted by display name in the current culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public class LanguagesEnumerator
    {
        private readonly ITranslationDirProvider _dirProvider;
        private readonly GlobalAppSettings _appSettings;

        public LanguagesEnumerator(ITranslationDirProvider dirProvider, GlobalAppSettings appSettings)
        {
            _dirProvider = dirProvider;
            _appSettings = appSettings;
        }

        public LanguageModel[] GetAllLanguages()
        {
            // Missing directories are skipped, and Distinct keeps the first spelling of a code
            // that appears twice.
            return _dirProvider.GetDirs()
                .Where(Directory.Exists)
                .SelectMany(a => Directory.GetFiles(a, "*.json"))
                .Select(Path.GetFileNameWithoutExtension)
                .Append(_appSettings.GetSnapshot().Get<string>("translations.defaultTranslation"))
                .Where(TranslationService.IsLanguage)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(a => new LanguageModel { Code = a, Name = GetName(a) })
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Uses the predefined culture's native name in title case, and falls back to the code
        /// itself when no predefined culture matches.
        /// </summary>
        private static string GetName(string code)
        {
            try
            {
                var culture = CultureInfo.GetCultureInfo(code, predefinedOnly: true);
                return culture.TextInfo.ToTitleCase(culture.NativeName);
            }
            catch (CultureNotFoundException)
            {
                return code;
            }
        }
    }
}
