using Autofac;

namespace Oblatix.ManicTime.Shared.Databases;

/// <summary>
/// Marks a class with the database provider and the service name it serves. It is allowed on
/// classes only.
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
