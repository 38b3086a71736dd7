/*
 * Hashes icon bytes with SHA-256 into a 64-character lowercase hex string.
 */
using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Helpers
{
    public static class IconHashHelper
    {
        public static string GetIconHash(this byte[] icon) => Convert.ToHexString(SHA256.HashData(icon)).ToLowerInvariant();
    }
}
