/*
 * Reloads the tag combination list from a file when the source settings point at one. UpdateAsync
 * checks that the source is a file. UpdateFromFileAsync then skips the read unless the file's size
 * or last write time differs from the last saved copy; otherwise it parses the text and saves it
 * through TagCombinationListService. The settings are checked again after reading, so a source
 * change made in the meantime raises ConcurrencyException instead of saving. Every call, failed or
 * not, ends with a completion message to the observer.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tags;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListFileUpdater
    {
        private readonly TagCombinationListService _tagCombinationListService;
        private readonly IObserver<TagCombinationListFileUpdateCheckComplete> _updateCheckCompleteObserver;
        /// <summary>
        /// Holds the file state at the last successful save and stays null until the first save.
        /// </summary>
        private FileInfo _lastFileInfo;

        public TagCombinationListFileUpdater(
            TagCombinationListService tagCombinationListService,
            IObserver<TagCombinationListFileUpdateCheckComplete> updateCheckCompleteObserver)
        {
            _tagCombinationListService = tagCombinationListService;
            _updateCheckCompleteObserver = updateCheckCompleteObserver;
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            try
            {
                var sourceSettings = await _tagCombinationListService.GetSourceSettingsAsync(cancellationToken).ConfigureAwait(false);

                AssertTagCombinationListSourceSettingsUnchanged(sourceSettings);

                await UpdateFromFileAsync(sourceSettings.SourceFilePath, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The message is sent in finally, so observers hear of the check even when it
                // threw.
                _updateCheckCompleteObserver.OnNext(new TagCombinationListFileUpdateCheckComplete());
            }
        }

        private async Task UpdateFromFileAsync(string filePath, CancellationToken cancellationToken)
        {
            // A missing file is not an error, and the stored list is left as it was.
            if (!File.Exists(filePath))
            {
                return;
            }

            var currentFileInfo = new FileInfo(filePath);
            // FileInfo caches its values after Refresh, so the stored copy keeps the size and
            // write time seen at the time of this save.
            currentFileInfo.Refresh();

            if (_lastFileInfo != null && currentFileInfo.Length == _lastFileInfo!.Length
                                      && currentFileInfo.LastWriteTimeUtc == _lastFileInfo.LastWriteTimeUtc)
            {
                return;
            }

            var text = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);

            var sourceSettings = await _tagCombinationListService.GetSourceSettingsAsync(cancellationToken).ConfigureAwait(false);

            AssertTagCombinationListSourceSettingsUnchanged(sourceSettings, filePath);

            await _tagCombinationListService.SaveAsync(TagsParser.LineParser.ParseTagCombinationLists(text), cancellationToken).ConfigureAwait(false);

            // This is recorded only after SaveAsync succeeds, so a failed save makes the next run
            // read the file again.
            _lastFileInfo = currentFileInfo;
        }

        private void AssertTagCombinationListSourceSettingsUnchanged(TagCombinationListSourceSettings settings, string filePath = null)
        {
            if (settings.SourceType != TagCombinationListSourceType.File)
            {
                throw new ConcurrencyException("TagCombinationList source type is not a file!");
            }

            if (filePath != null && settings.SourceFilePath != filePath)
            {
                throw new ConcurrencyException("TagCombinationList file path changed!");
            }
        }
    }
}
