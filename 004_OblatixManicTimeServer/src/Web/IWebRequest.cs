using System;
using System.Net.Mime;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>The current HTTP request, as the handlers see it.</summary>
public interface IWebRequest
{
    Uri Url { get; }
    string ClientAddress { get; }
    ContentType[] AcceptTypes { get; }
    /// <summary>The API version that the request asks for (media type vnd.manictime.vN+json); 3 if none.</summary>
    int ApiVersion { get; set; }
    string UserHostName { get; }
    string PathBase { get; }
}
