using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Who signs in or is named (a ManicTime or Windows user): the user that the server finds or creates for it.</summary>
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
	/// <summary>True when the username is an e-mail address (ManicTime users are named by their address).</summary>
	public static bool ValidateEmail(this IUserSource userSource) =>
		MailAddress.TryCreate(userSource.Username, out var address) && address.Address == userSource.Username;
}

public static class UserTypeAndKey
{
	public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
