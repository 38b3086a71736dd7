/*
 * One meeting as deserialized from Zoom JSON, each property bound to its snake_case field name;
 * Type maps onto MeetingType, and Duration stays the raw integer from the duration field.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Server.Plugins.Zoom.DataAccess;

public record ZoomMeeting(
    [property: JsonPropertyName("uuid")]
    string Uuid,
    [property: JsonPropertyName("id")]
    long Id,
    [property: JsonPropertyName("topic")]
    string Topic,
    [property: JsonPropertyName("start_time")]
    DateTime StartTime,
    [property: JsonPropertyName("duration")]
    int Duration,
    [property: JsonPropertyName("type")]
    MeetingType Type,
    [property: JsonPropertyName("agenda")]
    string Agenda,
    [property: JsonPropertyName("join_url")]
    string JoinUrl);
