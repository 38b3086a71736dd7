/*
 * Holds the SMTP connection details, sender identity and send schedule for emailed reports, plus
 * the list of individual reports. The copy constructor builds a copy whose report list can be
 * edited without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Settings;

public class ServerMailingSettings
{
	#region Constructors

	public ServerMailingSettings()
		{
		FromMail = "";
		FromMailAddress = "";
		HostName = "";
		Username = "";
		Password = "";
		// This is the same default provider as the email.smtpProviderId application setting.
		PredefinedSmtpProviderId = PredefinedSmtpProviderDic.Custom;
		// The default start time is 0:30, thirty minutes after midnight; Port stays null until it
		// is set.
		StartTime = new TimeSpan(0, 30, 0);

		MailReports = new List<ServerMailReportSettings>();
		}

	#endregion Constructors

	#region Properties

	public bool MailingEnabled { get; set; }
	public string ServerUrl { get; set; }
	public string FromMail { get; set; }
	public string FromMailAddress { get; set; }
	public int PredefinedSmtpProviderId { get; set; }
	public int? Port { get; set; }
	public string HostName { get; set; }
	public bool SslEnabled { get; set; }
	public bool AuthEnabled { get; set; }
	public string Username { get; set; }
	public string Password { get; set; }
	public TimeSpan StartTime { get; set; }

	public List<ServerMailReportSettings> MailReports { get; set; }

	#endregion Properties

	#region Methods

	public ServerMailingSettings(ServerMailingSettings origSettings)
		{
		MailingEnabled = origSettings.MailingEnabled;
		ServerUrl = origSettings.ServerUrl;
		FromMail = origSettings.FromMail;
		FromMailAddress = origSettings.FromMailAddress;
		PredefinedSmtpProviderId = origSettings.PredefinedSmtpProviderId;
		Port = origSettings.Port;
		HostName = origSettings.HostName;
		SslEnabled = origSettings.SslEnabled;
		AuthEnabled = origSettings.AuthEnabled;
		Username = origSettings.Username;
		Password = origSettings.Password;
		StartTime = origSettings.StartTime;
		// Each report is rebuilt through its copy constructor, so edits to the copy's reports stay
		// separate; a null MailReports list in origSettings throws here.
		MailReports = origSettings.MailReports.Select(a => new ServerMailReportSettings(a)).ToList();
		}

	#endregion Methods
	}
