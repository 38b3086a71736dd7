/*
 * Classifies a raw request URL by its leading path segment, ignoring case, as a shared report page
 * or as CSS or JS static content.
 */
using System;

namespace Oblatix.ManicTime.Server.Web;

public static class SharedReportRequestHelper
{
    public static bool IsSharedReportUrl(string rawUrl)
    {
        return rawUrl.StartsWith("/sharedreport/", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsStaticContent(string rawUrl)
    {
        return rawUrl.StartsWith("/css/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.StartsWith("/js/", StringComparison.OrdinalIgnoreCase);
    }
}
