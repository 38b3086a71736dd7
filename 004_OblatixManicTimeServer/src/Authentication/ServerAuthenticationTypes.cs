namespace Oblatix.ManicTime.Server.Authentication
{
    /// <summary>
    /// Unlike the scheme names, these are constants and can be used in attributes and switch cases.
    /// </summary>
    public class ServerAuthenticationTypes
    {
        public const string Windows = "Windows"; 
        public const string ManicTime = "ManicTime";
        public const string OpenIdConnect = "OpenIdConnect";
    }
}
