namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>
/// What the groups of a report are (the web UI's numbers): User, ShowAll, Day and DaysInPeriod a group a user (its id);
/// Team a group a team (its id); Category a group a user and device (id "userId;device").
/// </summary>
public enum GroupByUnit
{
	User,
	Team,
	ShowAll,
	Category,
	Day,
	DaysInPeriod,
}
