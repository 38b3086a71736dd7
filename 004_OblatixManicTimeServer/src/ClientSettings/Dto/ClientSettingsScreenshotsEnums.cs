namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    /// <summary>What the client captures; the client's own numbers, none of which the server names.</summary>
    public enum ClientSettingsScreenCaptureMode
    {
    }

    /// <summary>The client's image formats; the client's own numbers.</summary>
    public enum ClientSettingsScreenshotsImageFormat
    {
    }
}
