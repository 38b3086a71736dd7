namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>A service that stores documents; the program calls <see cref="Configure"/> of each once at start, before any use.</summary>
public interface IDocumentDatabase
{
	/// <summary>Configures the service's document types.</summary>
	void Configure();
}
