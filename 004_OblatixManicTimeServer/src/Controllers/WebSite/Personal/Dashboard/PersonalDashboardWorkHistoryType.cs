/*
 * Lists the kinds of entry a personal dashboard work history can show.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard
{
	public enum PersonalDashboardWorkHistoryType
	{
		Ok,
		Vaccation,
		Overtime,
	}
}
