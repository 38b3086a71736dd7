/*
 * Describes a scheduled backup: an on/off flag, the day and time of day, the target file and
 * folder, a list of features and a keep count. Every field is optional.
 */
using System;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsScheduledBackupDto
    {
        public bool? Enabled { get; set; }
        public int? DayOfWeek { get; set; } // Sun is zero.
        public TimeSpan? TimeOfDay { get; set; }
        public string FileName { get; set; }
        public string Folder { get; set; }
        public string[] Features { get; set; }
        public int? KeepCount { get; set; }
    }
}
