namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>The tenant whose data the current request or task sees: with multitenancy, a user.</summary>
public class Tenant
{
	public Tenant(int userId)
	{
		UserId = userId;
	}

	public int UserId { get; }
}

/// <summary>The tenant of the current request or task (it flows with the async calls); null without multitenancy.</summary>
public class TenantAccessor
{
	private readonly AsyncLocal<Tenant> _tenant = new();

	public Tenant Tenant
	{
		get => _tenant.Value;
		set => _tenant.Value = value;
	}
}
