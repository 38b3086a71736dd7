/*
 * Turns each snapshot that the global app settings hand to its subscription into a
 * ServerSettingsChanged event for the observer. The event carries only the default server role id.
 * Start opens the subscription and Dispose closes it; Dispose before Start does nothing, because
 * the subscription is still null.
 */
using System;
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings
{
    public sealed class ServerSettingsChangedPublisher : IStartable, IDisposable
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IObserver<ServerSettingsChanged> _observer;
        private IDisposable _subscription;

        public ServerSettingsChangedPublisher(GlobalAppSettings globalAppSettings, IObserver<ServerSettingsChanged> observer)
        {
            _globalAppSettings = globalAppSettings;
            _observer = observer;
        }

        public void Start() => _subscription = _globalAppSettings.Subscribe(snapshot =>
            _observer.OnNext(new ServerSettingsChanged(new ServerSettings { DefaultRoleId = snapshot.GetPermissionsDefaultServerRoleId() })));

        public void Dispose() => _subscription?.Dispose();
    }
}
