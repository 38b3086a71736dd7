/*
 * General client settings. Each one is nullable, so any of them may be left unset.
 */
using System;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsGeneralDto
    {
        public bool? AllowEditSettings { get; set; }
        public bool? AllowExit { get; set; }
        public bool? KeepUiRunningWhenClosed { get; set; }
        public bool? AlwaysRunMinimized { get; set; }
        public bool? StartWhenWindowsStarts { get; set; }
        public bool? ProcessMonitorEnabled { get; set; }
        /// <summary>
        /// Uses System.DayOfWeek, in which Sunday is 0.
        /// </summary>
        public DayOfWeek? FirstDayOfWeek { get; set; } // https://nodatime.org/1.4.x/userguide/best-practices.html?q=first#configuration-types-shouldnt-be-leaked-globally
    }
}
