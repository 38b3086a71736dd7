/*
 * Keeps the latest client state per user and environment pair in a concurrent dictionary. Set
 * replaces any earlier state for the same pair and stamps it with the current UTC time. GetAll and
 * Get first purge expired states, so reads return only states updated within the last hour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ClientStates
{
	public class ClientStateContainer
	{
		public void Set( int userId, SystemEnvironment environment, StopwatchStateResource stopwatchState )
		{
			var key = new ClientStateKey( userId, environment.EnvironmentId );
			var state = new ClientState( userId, environment, stopwatchState, DateTime.UtcNow );
			_clientStates[ key ] = state;
		}

		public void Clear()
		{
			_clientStates.Clear();
		}

		public IEnumerable<ClientState> GetAll()
		{
			RemoveOld();

			return _clientStates.Values;
		}

		public ClientState? Get( int ownerId, string environmentId )
		{
			RemoveOld();

			// Returns null when no state is stored for this user and environment pair.
			return _clientStates.GetValueOrDefault( new ClientStateKey( ownerId, environmentId ) );
		}

		private void RemoveOld()
		{
			var currentUtcTime = DateTime.UtcNow;
			// The comparison is strictly greater than, so a state updated exactly one hour ago is
			// kept.
			_clientStates.RemoveRange( _clientStates.Where( a => currentUtcTime - a.Value.UpdatedUtcTime > TimeSpan.FromHours( 1 ) ) );
		}

		private readonly ConcurrentDictionary<ClientStateKey, ClientState> _clientStates = new();
	}
}
