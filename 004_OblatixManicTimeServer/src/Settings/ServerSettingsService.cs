/*
 * Loads, caches and saves the single ServerSettings document. GetAsync serves a static cached copy
 * when there is one and otherwise loads the document under a shared async lock. SaveAsync creates
 * or updates the stored document under the same lock and replaces the cache. Every load and every
 * save publishes a ServerSettingsChanged to the observer. EnableCache clears the cache and turns
 * caching on or off.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Settings
{
	public class ServerSettingsService : IServerSettingsService, ICacheThings, IDocumentDatabase
	{
		/// <summary>
		/// Static, like _cachedSettings, so all instances share one lock and one cached copy.
		/// </summary>
		private static readonly AsyncLock _syncRoot = new AsyncLock();

		private readonly DocumentDatabase _documentDatabase;
		private readonly IWebHost _webHost;
		private readonly IObserver<ServerSettingsChanged> _settingsChangedObserver;
		private readonly GlobalAppSettings _globalAppSettings;
		private static ServerSettings _cachedSettings;
		private bool _cacheEnabled = true;


		public ServerSettingsService(DocumentDatabase documentDatabase, IWebHost webHost, IObserver<ServerSettingsChanged> settingsChangedObserver, GlobalAppSettings globalAppSettings)
		{
			_documentDatabase = documentDatabase;
			_webHost = webHost;
			_settingsChangedObserver = settingsChangedObserver;
			_globalAppSettings = globalAppSettings;
		}


		public async Task<ServerSettings> GetAsync(CancellationToken cancellationToken)
		{
			// Read without the lock; only a miss takes the lock and reads the database.
			var settings = _cachedSettings;
			if (settings == null)
			{
				using (await _syncRoot.LockAsync(cancellationToken))
				{
					var serverSettings = await _documentDatabase.GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
					// SingleOrDefault throws if more than one ServerSettings document is stored;
					// when none is stored, a default instance is used.
					settings = serverSettings.SingleOrDefault() ?? new ServerSettings();

					if (_cacheEnabled)
						_cachedSettings = settings;

					_settingsChangedObserver.OnNext(new ServerSettingsChanged(settings));
				}
			}

			// fall back to Global Settings file or to runtime calculated values here :)
			settings.ServerUrl = _globalAppSettings.GetSnapshot().GetActualServerUrl().NullIfEmpty()
				?? settings.ServerUrl.NullIfEmpty()
				?? settings.MailingSettings?.ServerUrl.NullIfEmpty()
				?? _webHost.Url;

			// ServerUrl is assigned above on this same instance, so when caching is on, the cached
			// object also carries the resolved URL. The first non-null of the global setting, the
			// stored URL, the mailing URL and the web host URL wins.
			return settings;
		}


		public async Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken)
		{
			using (await _syncRoot.LockAsync(cancellationToken))
			{
				var serverSettings = await _documentDatabase.GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
				var oldSettings = serverSettings.SingleOrDefault();

				// A null existing document means nothing is stored yet, so the settings are
				// created; otherwise they are updated. The returned document, not the argument,
				// becomes the cache.
				var saved = oldSettings == null
					? await _documentDatabase.CreateAsync(settings, cancellationToken).ConfigureAwait(false)
					: await _documentDatabase.UpdateAsync(settings, cancellationToken).ConfigureAwait(false);

				if (_cacheEnabled)
					_cachedSettings = saved;
				_settingsChangedObserver.OnNext(new ServerSettingsChanged(saved));
			}
		}


		public void EnableCache(bool enabled)
		{
			// Blocks the calling thread until the async lock is free; clearing the cache makes the
			// next GetAsync reload from the database.
			using (_syncRoot.LockAsync().GetAwaiter().GetResult())
			{
				_cachedSettings = null;
				_cacheEnabled = enabled;
			}
		}

		void IDocumentDatabase.Configure()
		{
			_documentDatabase.Configure<ServerSettings>(DocumentConfiguration.Create<ServerSettings>());
		}
	}
}
