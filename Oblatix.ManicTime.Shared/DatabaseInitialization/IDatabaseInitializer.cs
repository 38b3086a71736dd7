namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>
/// A single async step that prepares the database, taking a cancellation token.
/// </summary>
public interface IDatabaseInitializer
{
	Task InitializeAsync(CancellationToken cancellationToken);
}
