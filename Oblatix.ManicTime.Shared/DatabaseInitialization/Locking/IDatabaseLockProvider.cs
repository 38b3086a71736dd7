namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;

/// <summary>
/// Makes and checks the value of the lock that a database update stores while it runs, so that of several servers
/// one updates at a time and a lock left by a server that is gone is taken over.
/// </summary>
public interface IDatabaseLockProvider
{
	/// <summary>A new lock value that names this server.</summary>
	string CreateLock();

	bool IsLockOwnedByMe(string value);

	Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
}
