/*
 * Identifies one language's translation content by its files and makes a quoted ETag from a hash
 * of both. Each file adds its language, length and last-write ticks, so a change to any of these
 * changes the tag.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public record TranslationKey(string Language, string Files)
    {
        public TranslationKey(string language, IEnumerable<TranslationFileKey> files)
            : this(language, string.Join("|", files.Select(a => $"{a.Language}:{a.Length}:{a.LastWriteTimeUtc.Ticks}")))
        {
        }

        public string CreateETag() => "\"" + HashHelper.GetHashAsBase64String(Language + "|" + Files) + "\"";
    }
}
