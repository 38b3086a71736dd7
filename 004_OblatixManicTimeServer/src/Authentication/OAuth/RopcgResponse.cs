/*
 * Describes the JSON body of a token endpoint reply, carrying either a token or an error with its
 * description.
 */
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Authentication.OAuth
{
    public class RopcgResponse
    {
        /// <summary>
        /// With NullValueHandling.Ignore, unset properties are left out of the JSON rather than
        /// written as null.
        /// </summary>
        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }

        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; set; }

        [JsonProperty("error_description", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorDescription { get; set; }
    }
}
