using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
	/// <summary>The SHA-256 hash of the text's UTF-8 bytes, in Base64: the same text gives the same hash.</summary>
	public static string GetHashAsBase64String(string value) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
}
