/*
 * Switches the ambient tenant and settings scopes to one user and returns a handle whose disposal
 * puts back whatever was current before. Nested scopes unwind correctly only when disposed
 * innermost first, since each handle restores the values it saw at creation.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public class TenantScopeFactory
{
	private readonly TenantAccessor _tenantAccessor;
	private readonly ISettingsScopesAccessor _settingsScopesAccessor;
	private readonly IMultitenancySettings _multitenancySettings;

	public TenantScopeFactory(TenantAccessor tenantAccessor, ISettingsScopesAccessor settingsScopesAccessor, IMultitenancySettings multitenancySettings)
	{
		_tenantAccessor = tenantAccessor;
		_settingsScopesAccessor = settingsScopesAccessor;
		_multitenancySettings = multitenancySettings;
	}

	public IDisposable Create(int userId)
	{
		var previousTenant = _tenantAccessor.Tenant;
		var previousScopes = _settingsScopesAccessor.Scopes;
		// With multitenancy off the tenant is cleared, yet the settings scopes still become Global
		// plus a User scope, e.g. userId 42 gives ("User", "42").
		_tenantAccessor.Tenant = _multitenancySettings.Enabled ? new Tenant(userId) : null;
		_settingsScopesAccessor.Scopes = new[] { SettingsScope.Global, new SettingsScope("User", userId.ToString()) };
		// The captured previous values are restored as they were, including null when no scope was
		// active.
		return new Disposable(() =>
		{
			_tenantAccessor.Tenant = previousTenant;
			_settingsScopesAccessor.Scopes = previousScopes;
		});
	}
}
