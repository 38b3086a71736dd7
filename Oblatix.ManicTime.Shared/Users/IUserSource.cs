/*
 * Describes an external user identity and the lookup of its details, plus helpers that check the
 * username as an email address and build the "type:key" string used to index users.
 */
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserSource
{
	string UserType { get; }

	string UserKey { get; }

	string Username { get; }

	Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public class UserDetails
{
	public UserDetails(string name, string email, string phone)
	{
		Name = name;
		Email = email;
		Phone = phone;
	}

	public string Name { get; }

	public string Email { get; }

	public string Phone { get; }
}

public static class UserSourceExtensions
{
	public static bool ValidateEmail(this IUserSource userSource) =>
		MailAddress.TryCreate(userSource.Username, out var address) && address.Address == userSource.Username;
}

public static class UserTypeAndKey
{
	/// <summary>
	/// ("A", "b") gives "A:b"; a null part becomes an empty string.
	/// </summary>
	public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
