/*
 * Describes an error report as a data contract with a fixed namespace and member order, and
 * provides a factory that fills a report and stamps when it was created.
 */
using System.Runtime.Serialization;

namespace Oblatix.ManicTime.Shared.ErrorReports;

/// <summary>
/// Order fixes the element sequence in the serialized form. The nested Error class uses the same
/// namespace, so both types serialize under one schema.
/// </summary>
[DataContract(Namespace = Namespace)]
public class ErrorReport
{
	public const string Namespace = "http://schemas.manictime.com/errorReports";

	[DataMember(Order = 1)]
	public string ApplicationVersion { get; set; }

	[DataMember(Order = 2)]
	public string Environment { get; set; }

	[DataMember(Order = 3)]
	public Error Error { get; set; }

	[DataMember(Order = 4)]
	public string Log { get; set; }

	[DataMember(Order = 5)]
	public string Email { get; set; }

	[DataMember(Order = 6)]
	public string Comment { get; set; }

	[DataMember(Order = 7)]
	public DateTimeOffset Time { get; set; }
}

[DataContract(Namespace = ErrorReport.Namespace)]
public class Error
{
	[DataMember(Order = 1)]
	public string ErrorType { get; set; }

	[DataMember(Order = 2)]
	public string Message { get; set; }
}

public static class SharedErrorReportFactory
{
	/// <summary>
	/// Time is DateTimeOffset.Now, the local time with its offset, taken when Create runs.
	/// </summary>
	public static ErrorReport Create(string applicationVersion, string environment, Error error, string log, string email, string comment) => new()
	{
		ApplicationVersion = applicationVersion,
		Environment = environment,
		Error = error,
		Log = log,
		Email = email,
		Comment = comment,
		Time = DateTimeOffset.Now,
	};
}
