/*
 * Request body for checking a password against the policy for a username.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class ValidatePasswordModel
{
    public string Username { get; set; }
    public string Password { get; set; }
}
