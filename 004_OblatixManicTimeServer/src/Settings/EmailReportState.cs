/*
 * Keeps three nullable last-sent times, for weekly, monthly and yearly runs, under a string Id.
 */
using System;

namespace Oblatix.ManicTime.Server.Settings
{
	public class EmailReportState
	{
		public string Id { get; set; }

		public DateTime? WeeklyLastSent { get; set; }
		public DateTime? MonthlyLastSent { get; set; }
		public DateTime? YearlyLastSent { get; set; }
	}
}
