/*
 * Adds registrations to an already built Autofac container or registry through
 * ContainerBuilder.Update. The obsolete warning is silenced only around those calls.
 */
using Autofac;
using Autofac.Core;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac;

public static class ContainerBuilderExtensions
{
	public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
	{
#pragma warning disable CS0618 // Autofac 4 still lets a built container be updated; the server relies on it.
		builder.Update(container);
#pragma warning restore CS0618
	}

	public static void UpdateRegistry(this ContainerBuilder builder, IComponentRegistry registry)
	{
#pragma warning disable CS0618
		builder.Update(registry);
#pragma warning restore CS0618
	}
}
