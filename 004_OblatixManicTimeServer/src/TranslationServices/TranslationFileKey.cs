/*
 * Record identifying a translation file by language, size and last UTC write time.
 */
using System;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public record TranslationFileKey(string? Language, long Length, DateTime LastWriteTimeUtc);
}
