/*
 * Request body for changing the signed-in user's password, including the old password and a
 * confirmation.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class ChangePasswordModel
{
    public string OldPassword { get; set; }
    public string Password { get; set; }
    public string ConfirmPassword { get; set; }
}
