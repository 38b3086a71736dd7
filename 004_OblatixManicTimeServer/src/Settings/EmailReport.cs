/*
 * Holds one scheduled email report's settings: the team it covers, which of the weekly, monthly
 * and yearly runs are on, the recipients, the subject and the send time.
 */
using System;

namespace Oblatix.ManicTime.Server.Settings
{
	public class EmailReport
	{
		public string Id { get; set; }

		// team
		public int? TeamId { get; set; }

		// frequency settings
		public bool IsWeeklySelected { get; set; }
		public bool IsMonthlySelected { get; set; }
		public bool IsYearlySelected { get; set; }

		// recipients
		public string[] Recipients { get; set; }

		// subject
		public string Subject { get; set; }

		// when to send
		public TimeSpan TimeOfDay { get; set; }
	}
}
