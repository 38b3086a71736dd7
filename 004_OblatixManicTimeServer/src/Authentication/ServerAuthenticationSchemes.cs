namespace Oblatix.ManicTime.Server.Authentication
{
    public class ServerAuthenticationSchemes
    {
        public static string NTLM = "NTLM";

        public static string Cookies = "Cookies";
        /// <summary>
        /// Scheme name used when registering the Ropcg handler.
        /// </summary>
        public static string OAuth = "OAuth";
    }
}
