using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
	public sealed record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To, RandomSequence Timestamp, DateTime UpdatedUtcTime);

	public sealed record LeaveType(int Id, string Name, string Color, RandomSequence Timestamp, DateTime UpdatedUtcTime)
	{
		/// <summary>
		/// Id is random in 1 to int.MaxValue - 1. Timestamp starts null.
		/// </summary>
		public static LeaveType CreateNew(string name, string color) => new(Random.Shared.Next(1, int.MaxValue), name, color, null, DateTime.UtcNow);
	}

	public sealed record LeaveQuery(int[] UserIds, DateOnly FromDate, DateOnly ToDate);
}
