namespace Oblatix.ManicTime.Shared;

/// <summary>An error that the web API answers with its code (400; see the subclasses for the others).</summary>
public class ErrorCodeException : Exception
{
	public ErrorCodeException(string errorCode, string message = null)
		: base(message ?? errorCode)
	{
		ErrorCode = errorCode;
	}

	public string ErrorCode { get; }
}

/// <summary>The operation is not allowed on this data; the web API answers 403.</summary>
public class OperationValidationException : ErrorCodeException
{
	public OperationValidationException(string message)
		: base(message)
	{
	}
}

/// <summary>The data changed in the meantime; the web API answers 409.</summary>
public class ConcurrencyValidationException : ErrorCodeException
{
	public ConcurrencyValidationException(string message)
		: base(message)
	{
	}
}
