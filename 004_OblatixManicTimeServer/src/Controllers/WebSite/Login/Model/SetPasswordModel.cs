/*
 * Set-password request body, where SetPasswordType 0 unlocks through a lock secret and 1 resets.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class SetPasswordModel {
    public string Password { get; set; }
    public string ConfirmPassword { get; set; }
    public int SetPasswordType { get; set; }
}
