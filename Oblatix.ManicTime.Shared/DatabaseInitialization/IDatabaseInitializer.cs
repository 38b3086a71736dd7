namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>Creates or updates one database; the program runs every registered one at start, before the database is used.</summary>
public interface IDatabaseInitializer
{
	Task InitializeAsync(CancellationToken cancellationToken);
}
