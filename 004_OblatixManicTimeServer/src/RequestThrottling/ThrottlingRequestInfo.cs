/*
 * Captures the request fields that throttling rules match and count by: method, path, request
 * kind, remote address and user id.
 */
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Host;
using Microsoft.AspNetCore.Http;
using System.Net;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRequestInfo
{
    public string Method { get; }

    public string Path { get; }

    public HttpRequestType Type { get; }

    public IPAddress RemoteIpAddress { get; }

    public int UserId { get; }

    public ThrottlingRequestInfo(string method, string path, HttpRequestType type, IPAddress remoteIpAddress, int userId)
    {
        Method = method;
        Path = path;
        Type = type;
        RemoteIpAddress = remoteIpAddress;
        UserId = userId;
    }

    /// <summary>
    /// Requests with no user in the request store get user id 0, so they are all counted as one
    /// user.
    /// </summary>
    public static ThrottlingRequestInfo Create(HttpContext context, RequestStore requestStore)
    {
        return new ThrottlingRequestInfo(
            method: context.Request.Method, 
            path: context.Request.Path, 
            type: GetRequestType(context.Request), 
            remoteIpAddress: context.Connection.RemoteIpAddress, 
            userId: requestStore.User?.UserId ?? 0);
    }

    private static HttpRequestType GetRequestType(HttpRequest request)
    {
        // API is checked before JavaScript, so a request that matches both counts as Api. Anything
        // that matches neither is Other.
        if (ApiHelper.IsApiRequest(request))
        {
            return HttpRequestType.Api;
        }

        if (ApiHelper.IsJavascriptRequest(request))
        {
            return HttpRequestType.Js;
        }

        return HttpRequestType.Other;
    }
}
