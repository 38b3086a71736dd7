/*
 * Converts in both directions between the stored pair of EmailReport and EmailReportState and the
 * single editable ServerMailReportSettings. Recipients travel as one newline-joined string in the
 * editable form and as an array in storage.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Settings;

public static class MailReportSettingsHelper
{
	#region Methods

	public static ServerMailReportSettings ToServerMailReportSettings(EmailReport report, EmailReportState reportState)
	{
		// If either part is missing, the method returns null rather than a partial settings
		// object.
		if (report == null || reportState == null)
			return null;

		// A null TeamId becomes 0, and TeamSubjectTemplate and EveryoneSubjectTemplate stay unset;
		// recipients ['a','b'] become 'a\nb'.
		return new ServerMailReportSettings()
		{
			WeeklyLastSend = reportState.WeeklyLastSent,
			MonthlyLastSend = reportState.MonthlyLastSent,
			AnnualLastSend = reportState.YearlyLastSent,
			IsWeeklySelected = report.IsWeeklySelected,
			IsMonthlySelected = report.IsMonthlySelected,
			IsAnnualSelected = report.IsYearlySelected,
			Recipients = string.Join("\n",report.Recipients),
			TeamId = report.TeamId.GetValueOrDefault(),
			Id = report.Id,
			SubjectTemplate = report.Subject,
			StartTime = report.TimeOfDay,
		};
	}

	public static (EmailReport, EmailReportState) ToSaveFormat(ServerMailReportSettings reportSettings)
	{
		// Splitting reverses the join, but an empty Recipients string yields a one-element array
		// holding an empty string; a null StartTime is saved as TimeSpan.Zero.
		var report = new EmailReport
		{
			IsWeeklySelected = reportSettings.IsWeeklySelected,
			IsMonthlySelected = reportSettings.IsMonthlySelected,
			IsYearlySelected = reportSettings.IsAnnualSelected,
			Recipients = reportSettings.Recipients.Split("\n"),
			TeamId = reportSettings.TeamId,
			Id = reportSettings.Id,
			Subject = reportSettings.SubjectTemplate,
			TimeOfDay = reportSettings.StartTime.GetValueOrDefault(),
		};
		var reportState = new EmailReportState
		{
			Id = reportSettings.Id,
			MonthlyLastSent = reportSettings.MonthlyLastSend,
			WeeklyLastSent = reportSettings.WeeklyLastSend,
			YearlyLastSent = reportSettings.AnnualLastSend,
		};
		return (report, reportState);
	}
	#endregion Methods
}
