/*
 * Stored form of SharedReport, the same except that Timestamp is text. The two conversion methods
 * map between the forms through RandomSequence Parse and Format.
 */
using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.SharedReports
{
	public class SharedReportDto
	{
		public int Id { get; set; }
		public string Hash { get; set; }
		public string OwnerId { get; set; }

		public string Name { get; set; }
		public string[] TagCombinations { get; set; }

		public int BillableFilterType { get; set; }

		public string Timestamp { get; set; }
		public DateTime UpdatedUtcTime { get; set; }


		public SharedReport CreateSharedReport()
		{
			// The Timestamp text is parsed back into a RandomSequence; every other field copies
			// across as it is.
			return SharedReport.CreateFromValues(
				Id,
				Hash,
				OwnerId,
				Name,
				TagCombinations,
				BillableFilterType,
				RandomSequence.Parse(Timestamp),
				UpdatedUtcTime
			);
		}

		public static SharedReportDto CreateFromSharedReport(SharedReport report)
		{
			if (report == null)
				return null;

			// A null report Timestamp becomes a null string, and the TagCombinations array
			// reference is shared, not copied.
			return new SharedReportDto
			{
				Id = report.Id,
				Hash = report.Hash,
				OwnerId = report.OwnerId,
				Name = report.Name,
				TagCombinations = report.TagCombinations,
				BillableFilterType = report.BillableFilterType,
				Timestamp = report.Timestamp?.Format(),
				UpdatedUtcTime = report.UpdatedUtcTime
			};
		}
	}
}
