/*
 * Installs a fixed key and IV in EncryptionHelper, taking the low byte of each character; the
 * helper will not encrypt or decrypt until both are set.
 */
using System.Linq;

namespace Oblatix.ManicTime.Shared.Encryption
{
    internal static class EncryptionDefaults
    {
        internal static void ApplyKey()
        {
            var key = "REPLACE_WITH_24BYTE_KEY!";
            EncryptionHelper.SetKey(key.Select(c => (byte) c).ToArray());
        }

        internal static void ApplyIV()
        {
            var iv = "8BYTE_IV";
            EncryptionHelper.SetIV(iv.Select(c => (byte) c).ToArray());
        }
    }
}
