/*
 * Installs the server's default application settings. Shared defaults come first, then a chain of
 * Update calls keyed by dotted setting paths covers screenshots, display, export, email, password
 * policy, caches, request throttling, work time, plugins and client settings. The resulting
 * Defaults value is assigned back in one statement at the end of the chain. Several values match
 * the defaults in the ServerSettings family of constructors, such as eight expected work hours,
 * presence from 9:30 to 15:30 and three screenshot keep days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Newtonsoft.Json;


namespace Oblatix.ManicTime.Server.Settings
	{
	public static class ServerAppSettingsDefaults
		{
		/// <summary>
		/// The method returns nothing; it replaces Defaults on the settings object it extends.
		/// </summary>
		public static void SetServerDefaults(this GlobalAppSettings appSettings)
			{
			// Runs first, so the chain below starts from the Defaults value this call leaves in
			// place.
			appSettings.SetSharedDefaults();

#pragma warning disable MT8019
			// The decimal separator comes from the current culture at the moment this runs, so it
			// follows the process culture. Cache max ages are whole seconds: ten minutes gives 600
			// and one day 86400. Throttling has three rules. The timeline changes and
			// activityUpdates POST paths share one rule, and screenshot POSTs have another; each
			// has maxConcurrency 1 and a queue of 1000. The third rule, built from positional
			// arguments, has no filters or concurrency limits and sets only a queue length of
			// 10000. Client settings keep their defaults as JSON strings serialized with
			// JsonSettings.Default.
			appSettings.Defaults = appSettings.Defaults
				.Update("screenshots.multiUser", true)
				.Update("screenshots.blur", false)
				.Update("screenshots.keepDays", 3)
				.Update("screenshots.dayCache.maxDays", 100)

				.Update("display.dateFormat", "M/d/yyyy")
				.Update("display.decimalSeparator", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
				.Update("display.language", "en")
				.Update("display.theme", Themes.Dark)
				.Update("display.statisticsTimeSpanFormat", TimeSpanFormat.Decimal)

				.Update("export.csvDelimiter", ",")
				.Update("export.dateTimeFormat", Shared.DataExport.ExportDateTimeFormat.Custom)

				.Update("translations.defaultTranslation", "en")

				.Update("email.authEnabled", false)
				.Update("email.fromDisplayName", "ManicTime Report")
				.Update("email.smtpProviderId", PredefinedSmtpProviderDic.Custom)
				.Update("email.sslEnabled", false)

				.Update("emailReporting.reports", new EmailReport[0])
				.Update("emailReportingState.reports", new EmailReportState[0])

				.Update("general.customCategoriesEnabled", false)
				.Update("general.firstDayOfWeek", DayOfWeek.Monday)
				.Update("general.minRepublishTime", TimeSpan.FromHours(12))

				.Update("passwordPolicy.minCharacterGroups", 2)
				.Update("passwordPolicy.minLength", 8)

				.Update("permissions.defaultServerRoleId", ServerRole.RegularUser.ServerRoleId)

				.Update("tagCombinations.tagCombinationListCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
				.Update("tagCombinations.tagCombinationListUserCache.maxAge", Convert.ToInt32(TimeSpan.FromDays(1).TotalSeconds))

				.Update("tagging.approvedTagsContainerCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
				.Update("tagging.approvedTagsCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))

				.Update("web.throttling", new Throttling(
					enabled: true,
					minRetryAfter: null,
					maxRetryAfter: null,
					defaultRules: null,
					rules: new[]
						{
						new ThrottlingRule(
							enabled: true,
							filters: new[]
								{
								new ThrottlingRuleFilter(type: null, method: "POST", path: "/api/timelines/*/changes"),
								new ThrottlingRuleFilter(type: null, method: "POST", path: "/api/timelines/*/activityUpdates"),
								},
							maxConcurrency: 1,
							maxConcurrencyPerUser: null,
							maxConcurrencyPerIp: null,
							maxQueueLength: 1000),
						new ThrottlingRule(
							enabled: true,
							filters: new[]
								{
								new ThrottlingRuleFilter(type: null, method: "POST", path: "/api/screenshots/*"),
								},
							maxConcurrency: 1,
							maxConcurrencyPerUser: null,
							maxConcurrencyPerIp: null,
							maxQueueLength: 1000),
						new ThrottlingRule(
							true, null, null, null, null,
							10000)
						}
					))

#pragma warning restore MT8019

				.Update("workTime.activeTime", new ServerActiveTimeSettings())
				.Update("workTime.custom", new List<CustomWorkTimeSettings>())
				.Update("workTime.expectedWorkHours", new ExpectedWorkHoursSettings
					{
					Enabled = true,
					Hours = 8,
					})
				.Update("workTime.requiredPresence", new RequiredPresenceSettings
					{
					Enabled = true,
					StartTimeOfDay = new TimeSpan(9,30,0),
					EndTimeOfDay = new TimeSpan(15,30,0),
					})
				.Update("plugins.cacheEnabled", false)
				.Update("clientSettings", new ClientSettings.ClientSettings(
					settings: null,
					hasModified: false,
					defaultSettingsJson: JsonConvert.SerializeObject(ClientSettingsDto.CreateDefaultGlobal(), JsonSettings.Default),
					staticProfiles: new[]
						{
						new ClientSettingsProfile("everyone", null, null, JsonConvert.SerializeObject(ClientSettingsDto.CreateDefaultEveryone(), JsonSettings.Default), false),
						}
					))
				;


			}
		}
	}
