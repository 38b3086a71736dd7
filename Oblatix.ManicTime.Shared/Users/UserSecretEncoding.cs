using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// How the secrets of a <see cref="ServerUser"/> are stored: a secret as it is given out (in a link, a token, a cookie)
/// is stored in Base64; the stored form gives the secret back, so that a link can be sent again.
/// </summary>
public static class UserSecretEncoding
{
	/// <summary>The stored form of a secret.</summary>
	public static string ToBase64(this string secret) => secret == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(secret));

	/// <summary>The secret of a stored form.</summary>
	public static string FromBase64(this string storedSecret) => storedSecret == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(storedSecret));

	/// <summary>The stored form of a lock or reset secret.</summary>
	public static string AsLockSecret(this string secret) => secret.ToBase64();

	/// <summary>The stored form of a secret.</summary>
	public static string Encode(string secret) => secret.ToBase64();

	/// <summary>A stored lock secret as it stands in the user's link.</summary>
	public static string EncodeLockSecret(string storedLockSecret) => storedLockSecret.FromBase64();

	/// <summary>A stored lock secret as it stands in the user's link.</summary>
	public static string LockSecretToHex(this string storedLockSecret) => EncodeLockSecret(storedLockSecret);
}
