/*
 * Runs the file-based tag combination list update through an AsyncTaskScheduler, which calls
 * UpdateTagCombinationListFileAsync and receives the delay it returns. Each run resolves a
 * TagCombinationListFileUpdater through the scoped task runner. A success asks for the next run in
 * one hour, and a failure is logged and asks for a retry delay based on the failure count. Pause
 * makes runs return at once until Schedule is called again.
 */
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListFileUpdateScheduler
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly ILogger<TagCombinationListFileUpdateScheduler> _logger;
        private readonly AsyncTaskScheduler _taskScheduler;
        /// <summary>
        /// Counts consecutive failures and is reset to zero after each successful update.
        /// </summary>
        private int _retryCount;
        private bool _isPaused;
        private readonly TaskHelper.TaskRetryDelays _retryDelays = new(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10), TimeSpan.FromHours(1));

        public TagCombinationListFileUpdateScheduler(
            IScopedTaskRunner scopedTaskRunner,
            ILogger<TagCombinationListFileUpdateScheduler> logger)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _logger = logger;
            _taskScheduler = new AsyncTaskScheduler(UpdateTagCombinationListFileAsync);
        }

        /// <summary>
        /// The flag is checked only at the start of a run, so an update that is already in progress
        /// still finishes.
        /// </summary>
        public void Pause()
        {
            _isPaused = true;
        }

        public Task StopAsync()
        {
            return _taskScheduler.StopAsync();
        }

        public void Schedule(TimeSpan time)
        {
            _isPaused = false;
            _taskScheduler.Schedule(time);
        }

        private async Task<TimeSpan?> UpdateTagCombinationListFileAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (_isPaused)
                {
                    return null;
                }

                await _scopedTaskRunner.ExecuteAsync<TagCombinationListFileUpdater>(t => t.UpdateAsync(cancellationToken), cancellationToken).ConfigureAwait(false);

                _retryCount = 0;

                return TimeSpan.FromHours(1);
            }
            catch (OperationCanceledException exception) when (exception.CancellationToken == cancellationToken)
            {
                return null;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error updating tag combination list file.");

                // The count goes up before the lookup, so the first failure asks for Get(1) and
                // the second for Get(2).
                return _retryDelays.Get(++_retryCount);
            }
        }

    }
}
