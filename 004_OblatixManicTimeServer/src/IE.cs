using System;
using Oblatix.ManicTime.Shared.Encryption;

namespace Oblatix.ManicTime.Server;

public class IE
{
    /// <summary>
    /// Construction applies the default key and IV.
    /// </summary>
    public IE()
    {
        EncryptionDefaults.ApplyKey();
        EncryptionDefaults.ApplyIV();
    }

    public string E(string value) => EncryptionHelper.Encrypt(value);

    /// <summary>
    /// Returns null for malformed input or failed decryption; other exceptions propagate.
    /// </summary>
    public string DOrNull(string value)
    {
        try
        {
            return EncryptionHelper.Decrypt(value);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
