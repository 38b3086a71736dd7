/*
 * Shape of the setup deployment file: an override string plus server and paths sections.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup
{
    public class DeploymentFileDto
    {
        public string _override { get; set; }

        public ClientSettingsServerDto Server { get; set; }

        public ClientSettingsPathsDto Paths { get; set; }
    }
}
