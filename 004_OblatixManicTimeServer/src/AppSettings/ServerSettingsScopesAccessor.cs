/*
 * Stores the current settings scopes per asynchronous flow through a static AsyncLocal holder. The
 * setter first empties the existing holder in place, so flows sharing it see the clear. It then
 * stores a fresh holder for a non-null value.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using System.Threading;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class ServerSettingsScopesAccessor : ISettingsScopesAccessor
    {
        /// <summary>
        /// Because it is static, every accessor instance reads the same per-flow value.
        /// </summary>
        private static readonly AsyncLocal<ScopesHolder> _currentScopes = new AsyncLocal<ScopesHolder>();

        public SettingsScope[] Scopes
        {
            get => _currentScopes.Value?.Scopes;
            set
            {
                var holder = _currentScopes.Value;
                if (holder != null)
                {
                    // Clear current scopes.
                    holder.Scopes = null;
                }

                if (value != null)
                {
                    // Use an object stored in the holder, so the change is reflected across asynchronous calls.
                    _currentScopes.Value = new ScopesHolder { Scopes = value };
                }
            }
        }

        private class ScopesHolder
        {
            public SettingsScope[] Scopes;
        }
    }
}
