/*
 * Turns a stopwatch state into display data: its tags and the whole seconds elapsed since it
 * started.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Helpers;
using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class StopwatchViewModel
    {
        public string Tags { get; private set; }

        public int Duration { get; private set; }

        public StopwatchViewModel(StopwatchStateResource stopwatchStateResource)
        {
            Tags = stopwatchStateResource.Tags;
            // Elapsed time is measured against the local clock at construction, and the int cast
            // truncates, so 90.7 seconds becomes 90.
            Duration = (int)(DateTime.Now - stopwatchStateResource.StartTime).TotalSeconds;
        }
    }
}
