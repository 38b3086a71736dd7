/*
 * Encrypts and decrypts strings with Triple DES, reading plain text as UTF-8 and carrying
 * ciphertext as Base64. SetKey and SetIV store the key and IV as delegates. Encrypt and Decrypt
 * check that both are set before any work and throw InvalidOperationException if either is
 * missing. Each call creates and disposes its own algorithm and transform, so the two delegates
 * are the only shared state.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Encryption
{
    internal static class EncryptionHelper
    {
        private static Func<byte[]> _getKey;

        private static Func<byte[]> _getIV;

        internal static void SetKey(byte[] key)
        {
            // The lambda captures the caller's array reference, so later changes the caller makes
            // to that array change the key in use.
            _getKey = () => key;
        }

        internal static void SetIV(byte[] iv)
        {
            _getIV = () => iv;
        }

        public static string Encrypt(string plainText)
        {
            EnsureConfigured();

            string Encrypted;

            using (var TripleDes = TripleDES.Create())
            {
                using (var Transform = TripleDes.CreateEncryptor(_getKey(), _getIV()))
                {
                    var PlainTextBytes = Encoding.UTF8.GetBytes(plainText);
                    var bytes = Transform.TransformFinalBlock(PlainTextBytes, 0, PlainTextBytes.Length);
                    Encrypted = Convert.ToBase64String(bytes);
                }
            }

            return Encrypted;
        }

        public static string Decrypt(string encryptedText)
        {
            EnsureConfigured();

            string DecryptedValue;

            using (var TripleDes = TripleDES.Create())
            {
                using (var Transform = TripleDes.CreateDecryptor(_getKey(), _getIV()))
                {
                    // Malformed Base64 throws FormatException here, and a wrong key or damaged
                    // ciphertext usually fails the padding check with a CryptographicException on
                    // the next line.
                    var EncryptedBytes = Convert.FromBase64String(encryptedText);
                    var DecryptedBytes = Transform.TransformFinalBlock(EncryptedBytes, 0, EncryptedBytes.Length);
                    DecryptedValue = Encoding.UTF8.GetString(DecryptedBytes);
                }
            }

            return DecryptedValue;
        }

        private static void EnsureConfigured()
        {
            if (_getKey == null || _getIV == null)
                throw new InvalidOperationException("Key and IV must be set for EncryptionHelper");
        }
    }
}
