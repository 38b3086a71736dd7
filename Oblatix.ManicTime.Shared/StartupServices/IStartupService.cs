namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
	Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

	Task StopAsync(CancellationToken cancellationToken);
}

public enum StartupServiceStartResult
{
	NotStarted,
	Started,
	StartedImmediately,

	// The same result under the names that the services use.
	OK = Started,
	Ok = Started,
	Success = Started,
	Successful = Started,
	Done = Started,
	Initialized = Started,
}
