/*
 * Domain model of a shared report: its owner, name, tag combinations and billable filter, plus a
 * random Hash and a Timestamp. The Timestamp decides whether a save creates or updates. CreateNew
 * builds a report that has not been stored, and CreateFromValues rebuilds a stored one.
 */
using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.SharedReports
{
	public class SharedReport
	{
		public int Id { get; set; }
		public string Hash { get; set; }
		public string OwnerId { get; set; }

		public string Name { get; set; }
		public string[] TagCombinations { get; set; }

		public int BillableFilterType { get; set; }

		public RandomSequence Timestamp { get; set; }
		public DateTime UpdatedUtcTime { get; set; }

		public static SharedReport CreateNew(string ownerId, string name, string[] tagCombinations, int billableFilterType)
		{
			// A null Timestamp marks the report as not yet stored; Id keeps its default of 0.
			return new SharedReport
			{
				Name = name,
				OwnerId = ownerId,
				Hash = GenerateHashCode(),
				TagCombinations = tagCombinations,
				BillableFilterType = billableFilterType,
				Timestamp = null,
				UpdatedUtcTime = DateTime.UtcNow
			};
		}

		public static SharedReport CreateFromValues(int id, string hash, string ownerId, string name, string[] tagCombinations, int billableFilterType, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			return new SharedReport
			{
				Id = id,
				Name = name,
				OwnerId = ownerId,
				Hash = hash,
				TagCombinations = tagCombinations,
				BillableFilterType = billableFilterType,
				Timestamp = timestamp,
				UpdatedUtcTime = updatedUtcTime
			};
		}


		public void ResetHash()
		{
			Hash = GenerateHashCode();
		}

		private static string GenerateHashCode()
		{
			// Format "N" gives 32 hex digits with no hyphens, and each call gives a new value.
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Leaves Hash, OwnerId, Timestamp and UpdatedUtcTime unchanged.
		/// </summary>
		public void Update(string name, string[] tagCombinations, int billableFilterType)
		{
			Name = name;
			TagCombinations = tagCombinations;
			BillableFilterType = billableFilterType;
		}
	}
}
