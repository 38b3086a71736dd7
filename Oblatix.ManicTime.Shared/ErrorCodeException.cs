/*
 * Exceptions that carry an error code; when no message is given, the code doubles as the message.
 * Both subclasses pass their message as the code, so ErrorCode and Message hold the same text.
 */
namespace Oblatix.ManicTime.Shared;

public class ErrorCodeException : Exception
{
	public ErrorCodeException(string errorCode, string message = null)
		: base(message ?? errorCode)
	{
		ErrorCode = errorCode;
	}

	public string ErrorCode { get; }
}

public class OperationValidationException : ErrorCodeException
{
	public OperationValidationException(string message)
		: base(message)
	{
	}
}

public class ConcurrencyValidationException : ErrorCodeException
{
	public ConcurrencyValidationException(string message)
		: base(message)
	{
	}
}
