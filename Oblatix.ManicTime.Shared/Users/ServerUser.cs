/*
 * Immutable stored user record whose state changes each return a copy made with a with expression.
 * Lock stores a lock secret and sets ActiveStatus; Unlock and both password resets route through
 * ResetPasswordHard, which sets new credentials and clears lock, status and pending reset data.
 * Deactivate clears only the credentials, and JsonIgnore keeps the computed properties out of the
 * serialized document.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

public record ServerUser
{
	public int UserId { get; init; }

	public string UserType { get; init; }

	public string UserKey { get; init; }

	public string Username { get; init; }

	public string Name { get; init; }

	[JsonIgnore]
	public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;

	public string Password { get; init; }

	public string Token { get; init; }

	public string CookieSecret { get; init; }

	public string LockSecret { get; init; }

	public string PasswordResetSecret { get; init; }

	public DateTime? PasswordResetDate { get; init; }

	public int? ActiveStatus { get; init; }

	public string MailError { get; init; }

	public bool Deleted { get; init; }

	[JsonIgnore]
	public bool IsDeleted => Deleted;

	/// <summary>
	/// The lock secret hash is stored as LockSecret and the verification level becomes
	/// ActiveStatus.
	/// </summary>
	public static ServerUser CreateNew(string userType, string userKey, string username, string name, string phone, string email,
		string avatarUrl, string lockSecretHash, int? verificationLevel, IReadOnlyDictionary<string, string> attributes) => new()
	{
		UserType = userType,
		UserKey = userKey,
		Username = username,
		Name = name,
		LockSecret = lockSecretHash,
		ActiveStatus = verificationLevel,
	};

	public ServerUser Update(string username, string name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };

	/// <summary>
	/// Sets ActiveStatus to 2 along with the secret; ResetPasswordHard clears both again.
	/// </summary>
	public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, ActiveStatus = 2 };

	public ServerUser Unlock(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

	public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

	/// <summary>
	/// After this, LockSecret, ActiveStatus, PasswordResetSecret and PasswordResetDate are all
	/// null, whatever they held before.
	/// </summary>
	public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => this with
	{
		Password = password,
		Token = token,
		CookieSecret = cookieSecret,
		LockSecret = null,
		ActiveStatus = null,
		PasswordResetSecret = null,
		PasswordResetDate = null,
	};

	/// <summary>
	/// Keeps LockSecret, ActiveStatus and the reset fields unchanged.
	/// </summary>
	public ServerUser Deactivate() => this with { Password = null, Token = null, CookieSecret = null };

	public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
		this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

	public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

	public ServerUser SetMailError(string mailError) => this with { MailError = mailError };
}
