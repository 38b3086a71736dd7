/*
 * Classifies an HTTP request as API, JavaScript or other.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling
{
    public enum HttpRequestType
    {
        Other,
        Api,
        Js,
    }
}
