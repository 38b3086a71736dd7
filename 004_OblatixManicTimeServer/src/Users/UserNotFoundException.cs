namespace Oblatix.ManicTime.Server.Users;

/// <summary>The user is not in the database (or not of the expected type).</summary>
public class UserNotFoundException : NotFoundException
{
    public UserNotFoundException(string message = "User not found.")
        : base(message)
    {
    }
}
