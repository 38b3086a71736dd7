/*
 * Record pairing a key with read-only string-to-string translation content.
 */
using System.Collections.Immutable;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public record InvoiceTranslation(string Key, ReadOnlyDictionary<string, string> Content);
}
