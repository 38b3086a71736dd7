namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup
{
    /// <summary>
    /// Success is 0, so a default value reads as Success.
    /// </summary>
    public enum ClientValidStatus
    {
        Success,
        Invalid,
        Locked
    }
}
