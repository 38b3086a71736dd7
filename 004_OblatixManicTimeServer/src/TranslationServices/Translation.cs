/*
 * Bundles a translation key with its prepared HTTP response and its lookup mapper.
 */
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public record Translation(TranslationKey Key, TranslationForHttp ForHttp, ReadOnlyDictionary<string, string> Mapper)
    {
        public static Translation Create(TranslationKey key, DynamicSettings translations)
        {
            // Serialization and UTF-8 encoding happen once here, so the JSON body and the ETag
            // derived from the key stay fixed for this instance.
            return new Translation(key,
                new TranslationForHttp(key.CreateETag(),
                    new FileContentResult(Encoding.UTF8.GetBytes(translations.Serialize()), "application/json")), 
                    translations.GetTranslationMapper());
        }
    }
}
