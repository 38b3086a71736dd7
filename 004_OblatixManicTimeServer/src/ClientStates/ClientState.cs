/*
 * Snapshot of one user's client: its system environment, its stopwatch state and the UTC time the
 * snapshot was taken. Setters are private and only the constructor assigns them.
 */
using System;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ClientStates
{
	public class ClientState
	{
		public int						UserId { get; private set; }
		public SystemEnvironment		Environment { get; private set; }
		public StopwatchStateResource	StopwatchState { get; private set; }
		/// <summary>
		/// ClientStateContainer compares this with the current UTC time to drop snapshots older
		/// than an hour.
		/// </summary>
		public DateTime					UpdatedUtcTime { get; private set; }

		public ClientState( int userId, SystemEnvironment environment, StopwatchStateResource stopwatchState, DateTime updatedUtcTime )
		{
			UserId			= userId;
			Environment		= environment;
			StopwatchState	= stopwatchState;
			UpdatedUtcTime	= updatedUtcTime;
		}
	}
}
