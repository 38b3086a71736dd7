/*
 * Collects database command log entries process-wide and writes them as JSON lines to a daily
 * rolling file. Enable sets the level, opens the file and starts one background consumer over a
 * blocking queue; Log stamps each entry and enqueues it, so callers never wait on file writes.
 * Until Enable succeeds the level is None and Log discards everything.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public static class DatabaseCommandLog
    {
        /// <summary>
        /// Shared counter for GetNextCommandIndex; the first call returns 1.
        /// </summary>
        private static int _commandIndex;
        private static readonly BlockingCollection<DatabaseCommandLogEntry> _entries = new BlockingCollection<DatabaseCommandLogEntry>();
        private static DailyRollingFile _file;
        private static readonly int _processId = System.Diagnostics.Process.GetCurrentProcess().Id;

        public static DatabaseCommandLoggingLevel LoggingLevel { get; private set; }

        public static int GetNextCommandIndex()
        {
            return Interlocked.Increment(ref _commandIndex);
        }

        public static void Log(DatabaseCommandLogEntry entry)
        {
            // Also reached after the consumer stops, since its continuation resets the level to
            // None.
            if (LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }

            entry.Time = Clock.Now();
            entry.ProcessId = _processId;
            entry.ThreadId = Thread.CurrentThread.ManagedThreadId;
            if (LoggingLevel == DatabaseCommandLoggingLevel.CommandsAndStackTraces)
            {
                // Environment.StackTrace captures the caller's stack at logging time, and only at
                // the CommandsAndStackTraces level.
                entry.StackTrace = Environment.StackTrace;
            }

            _entries.Add(entry);
        }

        public static void Enable(string filePath, DatabaseCommandLoggingLevel loggingLevel)
        {
            // Enabling is one-shot: a second call while active throws, while passing None is a
            // no-op that leaves logging off.
            if (LoggingLevel != DatabaseCommandLoggingLevel.None)
            {
                throw new InvalidOperationException("Already enabled");
            }

            if (loggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }

            LoggingLevel = loggingLevel;
            _file = new DailyRollingFile(filePath);
            Task.Factory
                .StartNew(() =>
                {
                    // Counts consecutive write failures; a success resets it, so ten failures then
                    // a success start over at zero, while the eleventh failure in a row stops the
                    // consumer.
                    int tries = 0;
                    foreach (DatabaseCommandLogEntry entry in _entries.GetConsumingEnumerable())
                    {
                        try
                        {
                            _file.WriteLine(JsonSerializer.Serialize(entry));
                            tries = 0;
                        }
                        catch (Exception ex)
                        {
                            tries++;
                            if (tries > 10)
                            {
                                ApplicationLog.WriteError("Too many database command log errors.");
                                break;
                            }

                            ApplicationLog.WriteError(ex);
                        }
                    }
                })
                .ContinueWith(task =>
                {
                    // Runs however the consumer ends, turning Log into a no-op so entries stop
                    // piling up unread.
                    LoggingLevel = DatabaseCommandLoggingLevel.None;
                    if (task.Exception != null)
                    {
                        ApplicationLog.WriteError(task.Exception);
                    }

                    ApplicationLog.WriteInfo("Database command log disabled");
                });
            ApplicationLog.WriteInfo("Database command log enabled ({0})", LoggingLevel);
        }
    }
}
