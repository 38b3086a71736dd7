/*
 * Caches the merged client settings JSON for each user and team membership, together with a quoted
 * hash of that JSON. Any change to global app settings clears the whole cache. The key includes
 * the sorted team ids, so a change in membership misses the old entry.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.ClientSettings
{
	public class ClientSettingsCache
	{
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly TeamDatabase _teamDatabase;
		private readonly ConcurrentDictionary<(int UserId, string TeamIds), ClientSettingsCacheContent> _contents = new();

		public ClientSettingsCache( GlobalAppSettings globalAppSettings, TeamDatabase teamDatabase )
		{
			_globalAppSettings = globalAppSettings;
			_teamDatabase = teamDatabase;
			globalAppSettings.Subscribe( _ => _contents.Clear() );
		}

		public ClientSettingsCacheContent Get( int userId )
		{
			// Loads every team on each call and blocks on the async read. The ids are sorted so
			// the same membership always gives the same key; for example, teams 7 and 3 give
			// "3,7".
			var teamIds = _teamDatabase.GetAllAsync().GetAwaiter().GetResult()
				.Where( a => a.Members.Any( m => m.UserId == userId ) )
				.Select( a => a.TeamId )
				.OrderBy( a => a )
				.ToArray();
			return _contents.GetOrAdd( (userId, string.Join( ",", teamIds )), _ => Create( userId, teamIds ) );
		}

		private ClientSettingsCacheContent Create( int userId, int[] teamIds )
		{
			var clientSettings = _globalAppSettings.GetSnapshot().GetClientSettings();
			// Starts from Global, or else the defaults, and merges each matching profile in order.
			// A profile with neither a user list nor a team list applies to everyone; any other
			// profile applies when it lists the user or shares a team with them.
			var content = (clientSettings.StaticProfiles ?? Array.Empty<ClientSettingsProfile>())
				.Where( a => (a.UserIds == null && a.TeamIds == null) || a.UserIds?.Contains( userId ) == true || a.TeamIds?.Intersect( teamIds ).Any() == true )
				.Aggregate( new DynamicSettings( clientSettings.Global ?? clientSettings.DefaultSettingsJson ), ( a, profile ) => a.Merge( new DynamicSettings( profile.SettingsJson ) ) )
				.Serialize();
			// The second value is the content's base64 hash wrapped in double quotes.
			return new ClientSettingsCacheContent( content, "\"" + HashHelper.GetHashAsBase64String( content ) + "\"" );
		}
	}
}
