/*
 * Holds the global client settings JSON, the default JSON and the static profiles.
 * DeserializeGlobal reads Global, else DefaultSettingsJson, else an empty JSON object.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings
{
    public record ClientSettings
    {
        public ClientSettings(string settings, bool hasModified, string defaultSettingsJson, ClientSettingsProfile[] staticProfiles)
        {
            Global = settings;
            HasModified = hasModified;
            DefaultSettingsJson = defaultSettingsJson;
            StaticProfiles = staticProfiles;
        }

        /// <summary>
        /// The private parameterless constructor lets Json.NET create the record and then fill its
        /// init properties.
        /// </summary>
        [JsonConstructor]
        private ClientSettings()
        {
        }

        public string Global { get; init; }
        public bool HasModified { get; init; }
        public string DefaultSettingsJson { get; init; }
        public ClientSettingsProfile[] StaticProfiles { get; init; }

        /// <summary>
        /// When the JSON text is the literal null, this returns a new empty dto instead.
        /// </summary>
        public ClientSettingsDto DeserializeGlobal() => JsonConvert.DeserializeObject<ClientSettingsDto>(Global ?? DefaultSettingsJson ?? "{}") ?? new ClientSettingsDto();
    }

    public record ClientSettingsProfile(string Name, int[] UserIds, int[] TeamIds, string SettingsJson, bool HasModified);
}
