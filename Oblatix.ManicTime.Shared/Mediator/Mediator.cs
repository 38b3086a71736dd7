namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>A request whose handler answers a <typeparamref name="TResponse"/>.</summary>
public interface IRequest<TResponse>
{
}

/// <summary>The answer of a request that answers nothing.</summary>
public readonly struct Unit
{
	public static readonly Unit Value = default;
}
