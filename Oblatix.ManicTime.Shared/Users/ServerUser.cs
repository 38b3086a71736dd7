using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server as stored; each change gives a new instance. ManicTime users (<see cref="UserType"/> "ManicTime")
/// sign in with a password and have their username in lower case as <see cref="UserKey"/>; Windows users have their
/// security id. The secrets are stored as <see cref="UserSecretEncoding"/> encodes them: the lock secret of a locked
/// user (the link that activates it or sets a new password), the password reset secret (a forgotten password), the token
/// of desktop clients and the cookie secret of the web sign-in. A new token and cookie secret sign the user out.
/// </summary>
public record ServerUser
{
	public int UserId { get; init; }

	public string UserType { get; init; }

	public string UserKey { get; init; }

	public string Username { get; init; }

	public string Name { get; init; }

	[JsonIgnore]
	public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;

	/// <summary>The password's hash (<c>PasswordHasher</c>), or null.</summary>
	public string Password { get; init; }

	public string Token { get; init; }

	public string CookieSecret { get; init; }

	public string LockSecret { get; init; }

	public string PasswordResetSecret { get; init; }

	public DateTime? PasswordResetDate { get; init; }

	/// <summary>Null when active; 1 while it waits for its activation, 2 while it is locked for a new password.</summary>
	public int? ActiveStatus { get; init; }

	/// <summary>The subject of the last mail that could not be sent to the user, or null.</summary>
	public string MailError { get; init; }

	public bool Deleted { get; init; }

	[JsonIgnore]
	public bool IsDeleted => Deleted;

	/// <summary>A user to save; a lock secret locks it until it sets its password. Phone, e-mail, avatar and attributes are not kept.</summary>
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

	/// <summary>Locked: the user cannot sign in until it sets a new password through the lock secret.</summary>
	public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, ActiveStatus = 2 };

	public ServerUser Unlock(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

	public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

	/// <summary>The new password, token and cookie secret; the user is active and no lock or reset is pending.</summary>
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

	/// <summary>The user cannot sign in any more, with a password, a token or a cookie, until it gets a new password.</summary>
	public ServerUser Deactivate() => this with { Password = null, Token = null, CookieSecret = null };

	public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
		this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

	public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

	public ServerUser SetMailError(string mailError) => this with { MailError = mailError };
}
