namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    /// <summary>
    /// Options for ROPCG authentication.
    /// </summary>
    public class RopcgOptions
    {
        /// <summary>
        /// Nothing here sets a default, so this stays null unless configured.
        /// </summary>
        public string TokenPath { get; set; }
    }
}
