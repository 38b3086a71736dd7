/*
 * Signals a missing user, with "User not found." as the default message.
 */
namespace Oblatix.ManicTime.Server.Users;

public class UserNotFoundException : NotFoundException
{
    public UserNotFoundException(string message = "User not found.")
        : base(message)
    {
    }
}
