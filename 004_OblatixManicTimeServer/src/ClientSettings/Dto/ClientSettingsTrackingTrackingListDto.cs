/*
 * Allow and block lists of strings, one pair each for processes, documents, websites and window
 * titles. Tracking settings reach these lists through TrackingLists.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsTrackingTrackingListDto
    {
        public string[] ProcessWhitelist { get; set; }
        public string[] ProcessBlacklist { get; set; }
        public string[] DocumentWhitelist { get; set; }
        public string[] DocumentBlacklist { get; set; }
        public string[] WebsiteWhitelist { get; set; }
        public string[] WebsiteBlacklist { get; set; }
        public string[] TitleWhitelist { get; set; }
        public string[] TitleBlacklist { get; set; }
    }
}
