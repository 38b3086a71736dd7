/*
 * Model holding a single integer MailingEnabled value.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class ResetPasswordHomeModel
{
    public int MailingEnabled { get; set; }
}
