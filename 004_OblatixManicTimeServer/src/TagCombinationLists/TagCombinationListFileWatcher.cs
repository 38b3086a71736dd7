/*
 * Watches one file with a FileSystemWatcher. Any change, creation, deletion or rename of that file
 * asks the update scheduler for a run in three seconds. EnsureObservingFile replaces the watcher
 * when the path differs, and EnsureStopped removes it.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Oblatix.ManicTime.Server.TagCombinationLists
{
    public class TagCombinationListFileWatcher
    {
        private readonly TagCombinationListFileUpdateScheduler _updateScheduler;
        private FileSystemWatcher _watcher;

        public TagCombinationListFileWatcher(TagCombinationListFileUpdateScheduler updateScheduler)
        {
            _updateScheduler = updateScheduler;
        }

        public void EnsureStopped()
        {
            DisposeWatcher();
        }

        public void EnsureObservingFile(string filePath)
        {
            try
            {
                // The current target is rebuilt from the watcher's directory and filter, then
                // compared as a plain string with the requested path.
                if (_watcher != null && Path.Combine(_watcher.Path, _watcher.Filter) != filePath)
                {
                    DisposeWatcher();
                }

                if (_watcher == null)
                {
                    _watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
                    _watcher.Changed += Watcher_Changed;
                    _watcher.Created += Watcher_Changed;
                    _watcher.Deleted += Watcher_Changed;
                    _watcher.Renamed += Watcher_Changed;
                    _watcher.Error += Watcher_Error;
                    _watcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception exception)
            {
                // Setup failures, such as a directory that does not exist, are logged. Any
                // half-built watcher is dropped, and the file stays unwatched until the next call.
                ApplicationLog.WriteError(exception);

                DisposeWatcher();
            }
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            ScheduleDelayed();
        }

        private void Watcher_Error(object sender, ErrorEventArgs e)
        {
            ApplicationLog.WriteError(e.GetException());

            // The watcher is dropped after an error, but the scheduled run still checks the file.
            // Watching resumes only when EnsureObservingFile is called again.
            DisposeWatcher();

            ScheduleDelayed();
        }

        private void DisposeWatcher()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
                _watcher = null;
            }
        }

        private void ScheduleDelayed()
        {
            _updateScheduler.Schedule(TimeSpan.FromSeconds(3));
        }
    }
}
