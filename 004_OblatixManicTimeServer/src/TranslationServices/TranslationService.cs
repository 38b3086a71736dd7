using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public class TranslationService
    {
        private readonly ITranslationDirProvider _dirProvider;
        private readonly GlobalAppSettings _appSettings;

        public TranslationService(ITranslationDirProvider dirProvider, GlobalAppSettings appSettings)
        {
            _dirProvider = dirProvider;
            _appSettings = appSettings;
        }

        /// <summary>
        /// Builds the same key as GetTranslationWithoutInvoice without reading the files.
        /// </summary>
        public TranslationKey GetTranslationKeyWithoutInvoice(string language) => new(language, GetFiles(language, "").Select(ToKey));

        public async Task<Translation> GetTranslationWithoutInvoice(string language, CancellationToken cancellationToken)
        {
            var files = GetFiles(language, "");
            var translations = new DynamicSettings();
            foreach (var file in files)
            {
                // Files are merged in GetFiles order: default language first, then the requested
                // one, each across all directories.
                translations = translations.Merge(Read(file, await File.ReadAllTextAsync(file.FullName, cancellationToken).ConfigureAwait(false)));
            }
            return Translation.Create(new TranslationKey(language, files.Select(ToKey)), translations);
        }

        public Translation MergeWithInvoiceTranslation(Translation translation)
        {
            var files = GetFiles(translation.Key.Language, "Invoice");
            // With no invoice files, the translation and its key are returned unchanged.
            if (files.Length == 0)
            {
                return translation;
            }
            // Starts from the given translation's serialized JSON and merges each invoice file
            // into it.
            var translations = files.Aggregate(new DynamicSettings(Encoding.UTF8.GetString(translation.ForHttp.Content.FileContents)),
                (a, file) => a.Merge(Read(file, File.ReadAllText(file.FullName))));
            // The key lists the invoice files after a "|Invoice|" separator, so it changes when
            // those files change.
            return Translation.Create(translation.Key with { Files = translation.Key.Files + "|Invoice|" + new TranslationKey(null, files.Select(ToKey)).Files }, translations);
        }

        /// <summary>
        /// Allows only letters, digits, '-' and '_', so a name cannot contain path separators.
        /// </summary>
        public static bool IsLanguage(string language) => !string.IsNullOrEmpty(language) && language.All(a => char.IsAsciiLetterOrDigit(a) || a == '-' || a == '_');

        private FileInfo[] GetFiles(string language, string subDir)
        {
            var dirs = _dirProvider.GetDirs();
            // Duplicates are dropped ignoring case, and invalid names and nonexistent files are
            // skipped.
            return new[] { _appSettings.GetSnapshot().Get<string>("translations.defaultTranslation"), language }
                .Where(IsLanguage).Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(a => dirs.Select(dir => new FileInfo(Path.Combine(dir, subDir, a + ".json"))))
                .Where(a => a.Exists).ToArray();
        }

        /// <summary>
        /// Name, size and write time together mark a file version, so editing a file changes the
        /// key.
        /// </summary>
        private static TranslationFileKey ToKey(FileInfo file) => new(Path.GetFileNameWithoutExtension(file.Name), file.Length, file.LastWriteTimeUtc);

        /// <summary>
        /// Invalid JSON is logged and treated as empty instead of failing the whole translation.
        /// </summary>
        private static DynamicSettings Read(FileInfo file, string json)
        {
            try
            {
                return new DynamicSettings(json);
            }
            catch (JsonException e)
            {
                ApplicationLog.WriteWarning($"Translation file {file.FullName} skipped: {e.Message}");
                return new DynamicSettings();
            }
        }
    }

    public static class TranslationSettingsExtensions
    {
        /// <summary>
        /// Flattens to path keys; {"a":{"b":["x"]}} gives "a.b[0]" mapped to "x". A root that is
        /// not a container gives an empty map.
        /// </summary>
        public static ReadOnlyDictionary<string, string> GetTranslationMapper(this DynamicSettings translations) =>
            new((translations.GetToken("") as JContainer)?.Descendants().OfType<JValue>()
                .ToDictionary(a => string.Concat(a.AncestorsAndSelf().Reverse().Select(t => t is JProperty p ? "." + p.Name : t.Parent is JArray array ? $"[{array.IndexOf(t)}]" : "")).Substring(1), a => a.ToString()) ?? new());
    }
}
