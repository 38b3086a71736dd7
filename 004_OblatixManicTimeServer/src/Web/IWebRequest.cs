/*
 * Describes an incoming web request: URL, client address, accepted types, host, path base and a
 * settable API version.
 */
using System;
using System.Net.Mime;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebRequest
{
    Uri Url { get; }
    string ClientAddress { get; }
    ContentType[] AcceptTypes { get; }
    int ApiVersion { get; set; }
    string UserHostName { get; }
    string PathBase { get; }
}
