using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Helpers
{
    public static class IconHashHelper
    {
        /// <summary>The icon's bytes as a hash (hexadecimal): the same icon gives the same hash.</summary>
        public static string GetIconHash(this byte[] icon) => Convert.ToHexString(SHA256.HashData(icon)).ToLowerInvariant();
    }
}
