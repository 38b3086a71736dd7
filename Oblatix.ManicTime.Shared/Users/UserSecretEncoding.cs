using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

// A secret is stored as it is given out (in a link, a token, a cookie), in Base64, so that a link can be sent again.
public static class UserSecretEncoding
{
	/// <summary>
	/// Null stays null. FromBase64 throws FormatException on input that is not Base64.
	/// </summary>
	public static string ToBase64(this string secret) => secret == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(secret));

	public static string FromBase64(this string storedSecret) => storedSecret == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(storedSecret));

	public static string AsLockSecret(this string secret) => secret.ToBase64();

	public static string Encode(string secret) => secret.ToBase64();

	public static string DecodeLockSecret(string storedLockSecret) => storedLockSecret.FromBase64();

	public static string LockSecretToHex(this string storedLockSecret) => DecodeLockSecret(storedLockSecret);
}
