/*
 * Keeps file watching and scheduled file updates in line with the tag combination list source
 * settings. At startup it subscribes to settings changes, then loads the current settings inside a
 * scoped task, since the service is registered per lifetime scope, and applies them; each later
 * change event is applied the same way. A File source watches the configured path and schedules an
 * immediate update, while any other source stops the watcher and pauses the scheduler. Stopping
 * only stops the scheduler.
 */
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public class TagCombinationListStartupService : IStartupService
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly TagCombinationListFileUpdateScheduler _updateScheduler;
    private readonly TagCombinationListFileWatcher _fileWatcher;
    private readonly IObservable<TagCombinationListSourceSettingsChanged> _tagCombinationListSourceSettingsChangedObservable;

    public TagCombinationListStartupService(IScopedTaskRunner scopedTaskRunner,
                                            TagCombinationListFileUpdateScheduler updateScheduler,
                                            TagCombinationListFileWatcher fileWatcher,
                                            IObservable<TagCombinationListSourceSettingsChanged> tagCombinationListSourceSettingsChangedObservable)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _updateScheduler = updateScheduler;
        _fileWatcher = fileWatcher;
        _tagCombinationListSourceSettingsChangedObservable = tagCombinationListSourceSettingsChangedObservable;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Assigned inside the scoped delegate, relying on ExecuteAsync having run the delegate by
        // the time its await completes.
        TagCombinationListSourceSettings sourceSettings = null!;

        // Subscribed before the first read so that a change published during startup is not
        // missed.
        _tagCombinationListSourceSettingsChangedObservable.SafeSubscribe(OnTagCombinationListSourceSettingsChanged);

        await _scopedTaskRunner.ExecuteAsync<TagCombinationListService>(async service =>
                               {
                                   sourceSettings = await service.GetSourceSettingsAsync(cancellationToken)
                                                                 .ConfigureAwait(false);
                               }, cancellationToken)
                               .ConfigureAwait(false);

        UpdateFileServices(sourceSettings);

        return StartupServiceStartResult.Done;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _updateScheduler.StopAsync().ConfigureAwait(false);
    }

    void OnTagCombinationListSourceSettingsChanged(TagCombinationListSourceSettingsChanged args)
    {
        UpdateFileServices(args.NewSettings);
    }

    void UpdateFileServices(TagCombinationListSourceSettings sourceSettings)
    {
        if (sourceSettings.SourceType == TagCombinationListSourceType.File)
        {
            _fileWatcher.EnsureObservingFile(sourceSettings.SourceFilePath!);
            // TimeSpan.Zero asks for an update right away, so a newly chosen file is read without
            // waiting.
            _updateScheduler.Schedule(TimeSpan.Zero);
        }
        else
        {
            _fileWatcher.EnsureStopped();
            _updateScheduler.Pause();
        }
    }
}
