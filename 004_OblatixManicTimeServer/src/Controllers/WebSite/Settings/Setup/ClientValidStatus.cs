namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup
{
    /// <summary>Whether the deployment file's user can sign in: it exists and has its password (not locked).</summary>
    public enum ClientValidStatus
    {
        Success,
        Invalid,
        Locked
    }
}
