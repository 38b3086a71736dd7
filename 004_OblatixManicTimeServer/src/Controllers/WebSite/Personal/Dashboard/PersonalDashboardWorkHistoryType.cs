namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard
{
	/// <summary>How a day of the work history went: fine, no work on a work day, or less than the expected time.</summary>
	public enum PersonalDashboardWorkHistoryType
	{
		Ok,
		Vaccation,
		Overtime,
	}
}
