// Stand-in for Google's Google.Apis.Calendar.v3 (not served by the package registry): the Calendar API v3 service with the
// requests that the Google Calendar plug-in makes (calendarList.list, colors.get, events.list), sent by Google.Apis itself.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

public class CalendarService : BaseClientService
{
	public CalendarService(Initializer initializer) : base(initializer)
	{
		CalendarList = new CalendarListResource(this);
		Colors = new ColorsResource(this);
		Events = new EventsResource(this);
	}

	public override IList<string> Features => Array.Empty<string>();
	public override string Name => "calendar";
	public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
	public override string BasePath => "calendar/v3/";
	public override string BatchUri => "https://www.googleapis.com/batch/calendar/v3";
	public override string BatchPath => "batch/calendar/v3";

	public virtual CalendarListResource CalendarList { get; }
	public virtual ColorsResource Colors { get; }
	public virtual EventsResource Events { get; }
}

/// <summary>
/// Unlike the library's base request, whose InitParameters registers the common query parameters
/// such as alt, fields, key, prettyPrint and quotaUser, this stub adds none, so each request
/// carries only what its own InitParameters adds.
/// </summary>
public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
{
	protected CalendarBaseServiceRequest(IClientService service) : base(service)
	{
	}

	public override string HttpMethod => "GET";
}

public class CalendarListResource
{
	private readonly IClientService _service;

	public CalendarListResource(IClientService service) => _service = service;

	public virtual ListRequest List() => new(_service);

	public class ListRequest : CalendarBaseServiceRequest<Data.CalendarList>
	{
		public ListRequest(IClientService service) : base(service) => InitParameters();

		public override string MethodName => "list";
		public override string RestPath => "users/me/calendarList";
	}
}

public class ColorsResource
{
	private readonly IClientService _service;

	public ColorsResource(IClientService service) => _service = service;

	public virtual GetRequest Get() => new(_service);

	public class GetRequest : CalendarBaseServiceRequest<Data.Colors>
	{
		public GetRequest(IClientService service) : base(service) => InitParameters();

		public override string MethodName => "get";
		public override string RestPath => "colors";
	}
}

public class EventsResource
{
	private readonly IClientService _service;

	public EventsResource(IClientService service) => _service = service;

	public virtual ListRequest List(string calendarId) => new(_service, calendarId);

	public class ListRequest : CalendarBaseServiceRequest<Data.Events>
	{
		public ListRequest(IClientService service, string calendarId) : base(service)
		{
			CalendarId = calendarId;
			InitParameters();
		}

		[RequestParameter("calendarId", RequestParameterType.Path)]
		public virtual string CalendarId { get; private set; }

		[RequestParameter("timeMin", RequestParameterType.Query)]
		public virtual string TimeMinRaw { get; private set; }

		public virtual DateTime? TimeMin
		{
			get => Utilities.GetDateTimeFromString(TimeMinRaw);
			set => TimeMinRaw = Utilities.GetStringFromDateTime(value);
		}

		[RequestParameter("timeMax", RequestParameterType.Query)]
		public virtual string TimeMaxRaw { get; private set; }

		public virtual DateTime? TimeMax
		{
			get => Utilities.GetDateTimeFromString(TimeMaxRaw);
			set => TimeMaxRaw = Utilities.GetStringFromDateTime(value);
		}

		[RequestParameter("singleEvents", RequestParameterType.Query)]
		public virtual bool? SingleEvents { get; set; }

		public override string MethodName => "list";
		public override string RestPath => "calendars/{calendarId}/events";

		/// <summary>
		/// The library's events.list request also registers paging and filtering parameters such as
		/// pageToken and maxResults; this stub registers only calendarId, timeMin, timeMax and
		/// singleEvents.
		/// </summary>
		protected override void InitParameters()
		{
			base.InitParameters();
			RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
			RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", IsRequired = false, ParameterType = "query" });
			RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", IsRequired = false, ParameterType = "query" });
			RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", IsRequired = false, ParameterType = "query" });
		}
	}
}
