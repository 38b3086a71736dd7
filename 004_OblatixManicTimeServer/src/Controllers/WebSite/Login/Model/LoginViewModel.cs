/*
 * Login request body, where RememberMe selects a 30-day persistent cookie.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

public class LoginViewModel {
    public string Username { get; set; }
    public string Password { get; set; }
    public bool RememberMe { get; set; }
}
