/*
 * Name and username returned when a set-password secret matches a user.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class SetPasswordUser
{
    public string Name { get; set; }
    public string Username { get; set; }
}
