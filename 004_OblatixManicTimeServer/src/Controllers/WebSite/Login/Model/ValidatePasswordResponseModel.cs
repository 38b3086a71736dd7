namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

/// <summary>
/// Password policy check result, made of a success flag and a message.
/// </summary>
public class ValidatePasswordResponseModel
{
    public bool Success { get; set; }
    public string Message { get; set; }
}
