/*
 * Editable form of one email report, combining what storage keeps as an EmailReport and an
 * EmailReportState; MailReportSettingsHelper converts between the two. A new instance has weekly,
 * monthly and annual reports all selected and an empty recipient string.
 */
using System;

namespace Oblatix.ManicTime.Server.Settings;

public class ServerMailReportSettings
	{
	#region Constructors

	public ServerMailReportSettings()
		{
		Recipients = "";
		IsMonthlySelected = true;
		IsWeeklySelected = true;
		IsAnnualSelected = true;
		}

	#endregion Constructors

	#region Properties

	public DateTime? MonthlyLastSend { get; set; }
	public DateTime? WeeklyLastSend { get; set; }
	public DateTime? AnnualLastSend {  get; set; }

	public bool IsWeeklySelected { get; set; }
	public bool IsMonthlySelected { get; set; }
	public bool IsAnnualSelected { get; set; }

	/// <summary>
	/// Holds newline-separated addresses in the form MailReportSettingsHelper produces.
	/// </summary>
	public string Recipients { get; set; }
	public int TeamId { get; set; }
	public string Id { get; set; }
	public string? SubjectTemplate { get; set; }
	/// <summary>
	/// MailReportSettingsHelper maps neither TeamSubjectTemplate nor EveryoneSubjectTemplate in
	/// either direction.
	/// </summary>
	public string? TeamSubjectTemplate { get; set; }
	public string? EveryoneSubjectTemplate { get; set; }
	public TimeSpan? StartTime { get; set; }

	#endregion Properties

	#region Methods

	/// <summary>
	/// Copies all thirteen properties one by one; a property added to the class is lost in copies
	/// unless it is also added here.
	/// </summary>
	public ServerMailReportSettings(ServerMailReportSettings origRuleSettings)
		{
		MonthlyLastSend = origRuleSettings.MonthlyLastSend;
		WeeklyLastSend = origRuleSettings.WeeklyLastSend;
		AnnualLastSend = origRuleSettings.AnnualLastSend;
		IsWeeklySelected = origRuleSettings.IsWeeklySelected;
		IsMonthlySelected = origRuleSettings.IsMonthlySelected;
		IsAnnualSelected = origRuleSettings.IsAnnualSelected;
		Recipients = origRuleSettings.Recipients;
		TeamId = origRuleSettings.TeamId;
		Id = origRuleSettings.Id;
		SubjectTemplate = origRuleSettings.SubjectTemplate;
		TeamSubjectTemplate = origRuleSettings.TeamSubjectTemplate;
		EveryoneSubjectTemplate = origRuleSettings.EveryoneSubjectTemplate;
		StartTime = origRuleSettings.StartTime;
		}

	#endregion Methods
	}
