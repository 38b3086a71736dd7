using Autofac;

namespace Oblatix.ManicTime.Shared.Databases;

/// <summary>
/// Names the database (such as "PostgreSql") and the service (such as "Document") that an
/// <see cref="IDatabaseServiceProvider"/> registers; the program picks the provider of its configured database.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DatabaseServiceProviderAttribute : Attribute
{
	public DatabaseServiceProviderAttribute(string databaseProvider, string service)
	{
		DatabaseProvider = databaseProvider;
		Service = service;
	}

	public string DatabaseProvider { get; }

	public string Service { get; }
}

public interface IDatabaseServiceProvider
{
	void RegisterServices(ContainerBuilder builder);
}
