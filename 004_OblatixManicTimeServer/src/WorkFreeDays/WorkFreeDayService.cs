using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.WorkFreeDays
{
	/// <summary>
	/// The work-free days (holidays): the text that the web application saves, a date (M-d-yyyy) a line or separated by
	/// commas, kept in the setting <c>workTime.workFreeDays</c> as the other work-time settings (a tenant's own with multitenancy).
	/// </summary>
	public class WorkFreeDayService
	{
		public const string SettingKey = "workTime.workFreeDays";
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IMultitenancySettings _multitenancySettings;

		public WorkFreeDayService(GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings)
		{
			_globalAppSettings = globalAppSettings;
			_multitenancySettings = multitenancySettings;
		}

		public Task<string> GetWorkFreeDatesAsContentAsync(CancellationToken cancellationToken) =>
			Task.FromResult(_globalAppSettings.GetSnapshot().Get<string>(SettingKey));

		public async Task<Date[]> GetWorkFreeDatesAsync(CancellationToken cancellationToken) =>
			Parse(await GetWorkFreeDatesAsContentAsync(cancellationToken).ConfigureAwait(false));

		/// <summary>Keeps the text; a <see cref="FormatException"/>, and nothing saved, when a date can't be read.</summary>
		public async Task SaveWorkFreeDatesAsync(string dates)
		{
			Parse(dates);
			using var updater = _multitenancySettings.Enabled
				? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false)
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);
			updater.Update(SettingKey, dates ?? "");
			await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
		}

		private static Date[] Parse(string dates) =>
			(dates ?? "").Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(a => a.ToDate())
				.Distinct()
				.OrderBy(a => a)
				.ToArray();
	}
}
