/*
 * Forgotten-password request body, whose address is lowercased before the account lookup.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class ResetPasswordModel
{
    public string Email { get; set; }
}
