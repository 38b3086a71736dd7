namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    /// <summary>
    /// These enums have no named members; their default value is 0.
    /// </summary>
    public enum ClientSettingsScreenCaptureMode
    {
    }

    public enum ClientSettingsScreenshotsImageFormat
    {
    }
}
