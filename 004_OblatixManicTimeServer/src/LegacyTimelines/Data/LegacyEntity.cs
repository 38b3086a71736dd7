/*
 * Holds a legacy entity's id, while every other JSON property lands in Values by name through
 * JsonExtensionData.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.LegacyTimelines.Data
{
    public class LegacyEntity
    {
        public string Id { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }
}
