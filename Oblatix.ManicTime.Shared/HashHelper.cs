/*
 * Returns the Base64 SHA-256 of a string's UTF-8 bytes; null hashes the same as an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
	public static string GetHashAsBase64String(string value) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
}
