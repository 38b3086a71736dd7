/*
 * Caches translations per display language and rebuilds an entry when the service reports a
 * different key for it. Each entry holds the plain translation and a copy merged with invoice
 * translations, built together so one lookup serves both kinds of request. An async lock
 * serializes lookups, so concurrent callers for a missing or stale language cause a single load.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Server.TranslationServices
{

    public class TranslationCache
    {
        private readonly TranslationService _translationService;
        private readonly GlobalAppSettings _appSettings;
        private readonly LruCache<string, (Translation Translation, Translation TranslationWithInvoice)> _translationCache;
        private readonly AsyncLock _syncRoot = new AsyncLock();

        public TranslationCache(TranslationService translationService, GlobalAppSettings appSettings)
        {
            _translationService = translationService;
            _appSettings = appSettings;
            _translationCache = new LruCache<string, (Translation Translation, Translation TranslationWithInvoice)>(expirationTime: System.TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Drops every language at once; the next call reloads whichever language is current.
        /// </summary>
        public void Invalidate()
        {
            _translationCache.Clear();
        }

        public Task<Translation> GetTranslationAsync() => GetTranslationAsync(false, System.Threading.CancellationToken.None);

        public async Task<Translation> GetTranslationAsync(bool withInvoiceTranslation, System.Threading.CancellationToken cancellationToken)
        {
            // Read from a fresh settings snapshot on each call, so a changed display language
            // selects a different cache entry.
            var language = _appSettings.GetSnapshot().GetDisplayLanguage();

            using (await _syncRoot.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rebuilds on a miss or when the cached key differs from the service's current
                // one, e.g. cached key K1 while the service now reports K2, so a key change
                // replaces the entry without calling Invalidate.
                if (!_translationCache.TryGetValue(language, out var translationPair) ||
                    translationPair.Translation.Key != _translationService.GetTranslationKeyWithoutInvoice(language))
                {
                    var translation = await _translationService.GetTranslationWithoutInvoice(language, cancellationToken).ConfigureAwait(false);
                    var translationWithInvoice = _translationService.MergeWithInvoiceTranslation(translation);
                    _translationCache[language] = translationPair = (translation, translationWithInvoice);
                }

                return withInvoiceTranslation ? translationPair.TranslationWithInvoice : translationPair.Translation;
            }
        }
    }
}
