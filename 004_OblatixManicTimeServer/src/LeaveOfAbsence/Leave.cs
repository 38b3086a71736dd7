using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
	/// <summary>A user's leave of a type, from one day to another (both included).</summary>
	public sealed record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To, RandomSequence Timestamp, DateTime UpdatedUtcTime);

	/// <summary>A kind of leave (vacation, sick leave) with its colour.</summary>
	public sealed record LeaveType(int Id, string Name, string Color, RandomSequence Timestamp, DateTime UpdatedUtcTime)
	{
		/// <summary>A new type: its id is made here (the documents do not generate it), a positive random number.</summary>
		public static LeaveType CreteNew(string name, string color) => new(Random.Shared.Next(1, int.MaxValue), name, color, null, DateTime.UtcNow);
	}

	/// <summary>The leaves of the users (any user when null) that overlap the days from <see cref="FromDate"/> to <see cref="ToDate"/>.</summary>
	public sealed record LeaveQuery(int[] UserIds, DateOnly FromDate, DateOnly ToDate);
}
