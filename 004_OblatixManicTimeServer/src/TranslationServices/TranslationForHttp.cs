/*
 * Immutable holder pairing a translation's ETag with its ready-made JSON response, both fixed at
 * construction.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.TranslationServices
{
    public class TranslationForHttp
    {
        public string ETag { get; }
        public FileContentResult Content { get; }

        public TranslationForHttp(string etag, FileContentResult content)
        {
            ETag = etag;
            Content = content;
        }
    }
}
