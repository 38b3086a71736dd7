/*
 * Screenshot storage options. New instances are enabled, keep screenshots for three days and have
 * no directory set; the copy constructor copies all four values.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class ServerScreenshotsSettings
	{
	#region Constructors

	public ServerScreenshotsSettings()
		{
		Enabled = true;
		KeepDays = 3;
		}

	#endregion Constructors

	#region Properties

	public bool Enabled { get; set; }
	public string Dir { get; set; }
	public int? KeepDays { get; set; }
	public bool Blur { get; set; }

	#endregion Properties

	#region Methods

	public ServerScreenshotsSettings(ServerScreenshotsSettings original)
		{
		Enabled = original.Enabled;
		Dir = original.Dir;
		KeepDays = original.KeepDays;
		Blur = original.Blur;
		}

	#endregion Methods
	}
