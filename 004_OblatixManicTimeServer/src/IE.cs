using System;
using Oblatix.ManicTime.Shared.Encryption;

namespace Oblatix.ManicTime.Server;

/// <summary>Encrypts the secrets that the plug-ins keep in the settings (<see cref="EncryptionHelper"/> with the default key).</summary>
public class IE
{
    public IE()
    {
        EncryptionDefaults.ApplyKey();
        EncryptionDefaults.ApplyIV();
    }

    public string E(string value) => EncryptionHelper.Encrypt(value);

    /// <summary>The decrypted value, or null when it is no encrypted value of this key.</summary>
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
