/*
 * Holds one owner's overrides of required presence and expected work hours; both start null in a
 * new instance.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class CustomWorkTimeSettings
{
	#region Constructors

	public CustomWorkTimeSettings()
		{
		RequiredPresence = null;
		ExpectedWorkHours = null;
		}

	#endregion Constructors

	#region Properties

	public int OwnerId { get; set; }
	public NullableRequiredPresenceSettings RequiredPresence { get; set; }
	public NullableExpectedWorkHoursSettings ExpectedWorkHours { get; set; }

	#endregion Properties

	#region Methods

	/// <summary>
	/// Copies the owner id and both settings as they are, without building new settings objects.
	/// </summary>
	public CustomWorkTimeSettings(CustomWorkTimeSettings orig)
		{
		OwnerId = orig.OwnerId;
		RequiredPresence = orig.RequiredPresence;
		ExpectedWorkHours = orig.ExpectedWorkHours;
		}
	#endregion Methods
}
