/*
 * Serves the tag picker API. Given the tags already chosen, it reads tag group names from the
 * report database and takes the tag at the next position of each combination. It keeps those tags
 * distinct ignoring case and attaches a color derived from each name. The list is then optionally
 * narrowed by a case-insensitive prefix and sorted by name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JetBrains.Annotations;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
	[Route("ui-api/analytics/tagPicker")]
	public class TagPickerController : Controller
	{
		private readonly IActivityReportDatabase _groupReportDatabase;

		public TagPickerController(IActivityReportDatabase groupReportDatabase)
		{
			_groupReportDatabase = groupReportDatabase;
		}

		[Authorize]
		[HttpGet]
		[Route("get")]
		public async Task<object> Get(string startTags, bool sortAscending, string filter, CancellationToken cancellationToken)
		{
			// level is the number of single tags in startTags, and 0 when startTags is empty. With
			// two start tags, level is 2, so index 2 (the third tag) of each combination is
			// picked.
			var level = string.IsNullOrEmpty(startTags) ? 0 : TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(startTags).Length;
			var groups = await _groupReportDatabase.GetCommonGroupListsAsync(ReportGroupType.Tag, startTags ?? string.Empty, cancellationToken);
			// Combinations too short to have a tag at level give null and are dropped. Distinct
			// ignores case and keeps the first casing it meets.
			var tags = (from a in groups
				select GetTagAtLevel(a.Name, level)
				into a
				where !string.IsNullOrEmpty(a)
				select a).Distinct(StringComparer.OrdinalIgnoreCase)
				.Select(a => new TagPickerTagViewModel(a, level, "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(a)))).ToArray();

			// The filter is applied after de-duplication and matches a case-insensitive prefix of
			// the name.
			if (!string.IsNullOrEmpty(filter))
			{
				tags = tags.Where(a => a.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
			}

			// Sorting uses the default string comparer on Name.
			tags = sortAscending ?
				tags.OrderBy(a => a.Name).ToArray() :
				tags.OrderByDescending(a => a.Name).ToArray();

			return new TagPickerViewModel(tags.ToArray());
		}

		/// <summary>
		/// Returns null when the combination has no tag at index level. Get drops those nulls.
		/// </summary>
		private string GetTagAtLevel(string tagCombination, int level)
		{
			var tags = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));
			if (tags.Length <= level)
			{
				return null;
			}
			return tags[level];
		}
	}

	public class TagPickerTagViewModel
	{
		public string Name { get; set; }
		public string Color { get; set; }
		public int Level { get; set; }

		public TagPickerTagViewModel(string name, int level, string color)
		{
			Name = name;
			Level = level;
			Color = color;
		}
	}

	public class TagPickerViewModel
	{
		public TagPickerTagViewModel[] Tags { get; set; }

		public TagPickerViewModel(TagPickerTagViewModel[] tags)
		{
			Tags = tags;
		}
	}
}
