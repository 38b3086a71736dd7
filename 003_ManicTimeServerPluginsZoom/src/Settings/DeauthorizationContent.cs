/*
 * Records shaped for deserializing a deauthorization event body with Newtonsoft.Json; JsonProperty
 * maps the snake_case keys onto the payload properties.
 */
using Newtonsoft.Json;

namespace ManicTime.Server.Plugins.Zoom.Settings;

public record DeauthorizationContent(
    string Event,
    DeauthorizationPayload Payload
);

public record DeauthorizationPayload(
    [JsonProperty("account_id")] string AccountId,
    [JsonProperty("user_id")] string UserId,
    [JsonProperty("signature")] string Signature,
    [JsonProperty("deauthorization_time")] DateTime DeauthorizationTime,
    [JsonProperty("client_id")] string ClientId
);
