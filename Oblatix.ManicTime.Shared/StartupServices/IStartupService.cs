namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>A service that the start runs, one after the other, before the web host; stopped at the end.</summary>
public interface IStartupService
{
	Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

	Task StopAsync(CancellationToken cancellationToken);
}

public enum StartupServiceStartResult
{
	/// <summary>Nothing to do in this run.</summary>
	NotStarted,
	Started,
	/// <summary>The service did all the work of this run (a command such as initdb): the program ends.</summary>
	StartedImmediately,

	// The same result under the names that the services use.
	OK = Started,
	Ok = Started,
	Success = Started,
	Successful = Started,
	Done = Started,
	Initialized = Started,
}
