/*
 * Describes requests by kind, method and path, each of which is optional. AllRequests is the
 * instance with all three left null.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRuleFilter
{
    public static readonly ThrottlingRuleFilter AllRequests = new ThrottlingRuleFilter(null, null, null);

    public HttpRequestType? Type { get; }

    public string Method { get; }

    public string Path { get; }

    public ThrottlingRuleFilter(HttpRequestType? type, string method, string path)
    {
        Type = type;
        Method = method;
        Path = path;
    }
}
