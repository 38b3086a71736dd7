/*
 * Turns a path into an absolute URL using a request's scheme, host and base path, and returns
 * absolute URLs unchanged.
 */
using System;
using System.Web;

namespace Oblatix.ManicTime.Server.Web;

public class UrlHelper
{
    private readonly IWebRequest _webRequest;

    public UrlHelper(IWebRequest webRequest)
    {
        _webRequest = webRequest;
    }

    public string GetAbsoluteUrl(string path)
    {
        return GetAbsoluteUrl(_webRequest.Url.Scheme, _webRequest.UserHostName, _webRequest.PathBase, path);
    }

    public static string GetAbsoluteUrl(string scheme, string host, string pathBase, string path)
    {
        var uri = new Uri(path, UriKind.RelativeOrAbsolute);
            
        if(uri.IsAbsoluteUri && !path.StartsWith('/'))
            return path;
            
        return scheme + "://" + host + (string.IsNullOrEmpty(pathBase) ? "/" : pathBase + "/") + path.TrimStart('/');
    }
}
