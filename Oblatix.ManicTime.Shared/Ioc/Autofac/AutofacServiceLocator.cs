/*
 * Resolves services from an Autofac component context; resolution errors propagate from Autofac
 * unchanged.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac;

public class AutofacServiceLocator : IServiceLocator
{
	private readonly IComponentContext _context;

	public AutofacServiceLocator(IComponentContext context)
	{
		_context = context;
	}

	public T GetInstance<T>() => _context.Resolve<T>();
}
