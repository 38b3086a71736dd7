/*
 * Declares a single parameterless Configure method for document databases.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public interface IDocumentDatabase
{
	void Configure();
}
