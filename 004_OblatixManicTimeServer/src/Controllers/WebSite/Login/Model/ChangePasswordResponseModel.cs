/*
 * Reply to a failed password change, flagging the old-password and policy results along with the
 * policy message.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class ChangePasswordResponseModel
{
    public bool OldPasswordSuccess { get; set; }
    public bool PasswordSuccess { get; set; }
    
    public string PasswordValidationMessage { get; set; }
}
