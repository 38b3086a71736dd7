/*
 * Change notice for one shared report: a null before copy means created, a null after copy means
 * deleted, and both set means updated.
 */
using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.SharedReports
{
	public class SharedReportSaved
	{
		public int SharedReportId => SharedReportBeforeSave?.Id ?? SharedReportAfterSave.Id;

		public SharedReport SharedReportBeforeSave { get; }
		public SharedReport SharedReportAfterSave { get; }


		public SharedReportSaved(SharedReport sharedReportBeforeSave, SharedReport sharedReportAfterSave)
		{
			// At least one side is required, so SharedReportId always has a report to read its Id
			// from, preferring the before copy.
			if (sharedReportBeforeSave == null && sharedReportAfterSave == null)
				throw new ArgumentNullException(nameof(sharedReportAfterSave));

			SharedReportBeforeSave = sharedReportBeforeSave;
			SharedReportAfterSave = sharedReportAfterSave;
		}
	}
}
