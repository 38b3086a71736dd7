namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;

/// <summary>
/// CreateLock returns a lock value. The other members test that value for ownership by the caller
/// and for whether its owner is still alive.
/// </summary>
public interface IDatabaseLockProvider
{
	string CreateLock();

	bool IsLockOwnedByMe(string value);

	Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
}
