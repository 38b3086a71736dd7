/*
 * Carries a user id as the tenant, and keeps the current tenant in an AsyncLocal so each
 * asynchronous flow sees its own value.
 */
namespace Oblatix.ManicTime.Shared.Multitenancy;

public class Tenant
{
	public Tenant(int userId)
	{
		UserId = userId;
	}

	public int UserId { get; }
}

public class TenantAccessor
{
	private readonly AsyncLocal<Tenant> _tenant = new();

	public Tenant Tenant
	{
		get => _tenant.Value;
		set => _tenant.Value = value;
	}
}
