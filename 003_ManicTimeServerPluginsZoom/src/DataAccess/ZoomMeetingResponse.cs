/*
 * One page of meetings from a Zoom listing reply, with the page count.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Server.Plugins.Zoom.DataAccess;

public record ZoomMeetingResponse(
    [property: JsonPropertyName("page_count")]
    int PageCount,
    [property: JsonPropertyName("meetings")]
    ZoomMeeting[] Meetings);
