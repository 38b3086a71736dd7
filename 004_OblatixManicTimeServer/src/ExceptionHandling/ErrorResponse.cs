/*
 * Immutable body that carries only an error code and is written to clients for error-code
 * exceptions.
 */
namespace Oblatix.ManicTime.Server.ExceptionHandling
{
    public class ErrorResponse
    {
        public string ErrorCode { get; }

        public ErrorResponse(string errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
