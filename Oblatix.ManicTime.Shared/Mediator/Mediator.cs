/*
 * Declares an empty request marker typed by its response, and a valueless Unit whose shared Value
 * is its default.
 */
namespace Oblatix.ManicTime.Shared.Mediator;

public interface IRequest<TResponse>
{
}

public readonly struct Unit
{
	public static readonly Unit Value = default;
}
