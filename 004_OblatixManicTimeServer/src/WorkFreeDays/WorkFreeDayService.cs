/*
 * Reads and writes the list of work-free dates, which is kept as one text setting under
 * SettingKey. Reading takes the current settings snapshot and turns the text into a sorted array
 * of distinct dates. Saving parses the text first, so any exception from parsing stops the save
 * before an updater is taken. It then writes the raw text through a settings updater and commits
 * it.
 */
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

		public async Task SaveWorkFreeDatesAsync(string dates)
		{
			// The parsed result is discarded; the call runs only so that a parse exception ends
			// the save before the update lock is taken.
			Parse(dates);
			// With multitenancy enabled, the updater writes to the last of the accessor's current
			// scopes; otherwise it always writes to the global scope. The using disposes the
			// updater, which releases its update lock even when the commit throws.
			using var updater = _multitenancySettings.Enabled
				? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false)
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);
			// A null input is stored as an empty string, and that parses back to an empty array.
			updater.Update(SettingKey, dates ?? "");
			await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
		}

		/// <summary>
		/// Entries may be split by line breaks, commas or semicolons; they are trimmed and empty
		/// ones dropped, so "b, a;\n b" yields the entries b, a and b, and after Distinct and
		/// OrderBy the result is [a, b].
		/// </summary>
		private static Date[] Parse(string dates) =>
			(dates ?? "").Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(a => a.ToDate())
				.Distinct()
				.OrderBy(a => a)
				.ToArray();
	}
}
