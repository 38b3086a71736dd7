// Stand-in for Google's Google.Apis.Calendar.v3 (not served by the package registry): the Calendar API v3 resources with
// the members that the Google Calendar plug-in reads.
using Google.Apis.Requests;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class CalendarList : IDirectResponseSchema
{
	[JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
	[JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class CalendarListEntry : IDirectResponseSchema
{
	[JsonProperty("id")] public virtual string Id { get; set; }
	[JsonProperty("summary")] public virtual string Summary { get; set; }
	[JsonProperty("description")] public virtual string Description { get; set; }
	[JsonProperty("colorId")] public virtual string ColorId { get; set; }
	[JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
	[JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class Colors : IDirectResponseSchema
{
	[JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
	[JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class ColorDefinition : IDirectResponseSchema
{
	[JsonProperty("background")] public virtual string Background { get; set; }
	[JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class Events : IDirectResponseSchema
{
	[JsonProperty("items")] public virtual IList<Event> Items { get; set; }
	[JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class Event : IDirectResponseSchema
{
	[JsonProperty("id")] public virtual string Id { get; set; }
	[JsonProperty("summary")] public virtual string Summary { get; set; }
	[JsonProperty("description")] public virtual string Description { get; set; }
	[JsonProperty("start")] public virtual EventDateTime Start { get; set; }
	[JsonProperty("end")] public virtual EventDateTime End { get; set; }
	[JsonProperty("etag")] public virtual string ETag { get; set; }
}

public class EventDateTime : IDirectResponseSchema
{
	[JsonProperty("date")] public virtual string Date { get; set; }
	[JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }

	/// <summary>
	/// Read-only in this stub, unlike the library, where this property also has a setter that
	/// formats the value into DateTimeRaw; reading it parses DateTimeRaw through DiscoveryFormat as
	/// the library does.
	/// </summary>
	[JsonIgnore] public virtual DateTimeOffset? DateTimeDateTimeOffset => DiscoveryFormat.ParseDateTimeToDateTimeOffset(DateTimeRaw);

	[JsonProperty("etag")] public virtual string ETag { get; set; }
}
