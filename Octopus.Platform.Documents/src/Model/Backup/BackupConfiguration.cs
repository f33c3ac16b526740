/*
 * Holds the backup location, retention and schedule, which is either manual only or automatic from
 * a time of day repeating at a fixed interval. AutomaticBackupSchedule sets the schedule and calls
 * Next, which stores the next due time. IsOverdue compares that time with now. A new configuration
 * starts automatic, from midnight every four hours, keeping backups forever. Both IsOverdue and
 * Next throw InvalidOperationException when automatic backups are off.
 */
using System;
using Octopus.Platform.Model;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Backup
{
    public class BackupConfiguration
    {
        /// <summary>
        /// The deserializer uses this constructor, which sets no schedule, so the stored fields
        /// supply it.
        /// </summary>
        [JsonConstructor]
        protected BackupConfiguration()
        {
            Retention = RetentionPeriod.KeepForever();
        }

        public BackupConfiguration(DateTimeOffset now)
        {
            AutomaticBackupSchedule(now, TimeSpan.Zero, TimeSpan.FromHours(4));
            Retention = RetentionPeriod.KeepForever();
        }

        public string Id { get; set; }
        public string BackupToDirectory { get; set; }
        public bool IsMasterKeyBackedUp { get; set; }
        public bool BackupAutomatically { get; protected set; }
        public TimeSpan? BackupEvery { get; protected set; } // time between automatic backups
        public TimeSpan? StartingFrom { get; protected set; } // for daily backups, which time of the day to backup.
        public DateTimeOffset? NextDue { get; protected set; }

        public RetentionPeriod Retention { get; set; } 

        public bool IsOverdue(DateTimeOffset now)
        {
            if (!BackupAutomatically)
                throw new InvalidOperationException("Automatic backups are not enabled.");

            return NextDue.Value <= now;
        }

        public void AutomaticBackupSchedule(DateTimeOffset now, TimeSpan starting, TimeSpan repeat)
        {
            BackupAutomatically = true;
            StartingFrom = starting;
            BackupEvery = repeat;

            // Computes NextDue straight away so that IsOverdue has a value to compare against.
            Next(now);
        }

        public void ManualBackupsOnly()
        {
            BackupAutomatically = false;
            // Clearing NextDue leaves no due time while backups are manual.
            NextDue = null;
        }

        public void Next(DateTimeOffset now)
        {
            if (!BackupAutomatically)
                throw new InvalidOperationException("Automatic backups are not enabled.");

            // Starts from today's local midnight plus the start offset, then steps by the interval
            // until the time is no longer before now. Example: now 09:30, start 00:00, every four
            // hours gives 00:00, 04:00, 08:00, 12:00, so NextDue is 12:00. A zero or negative
            // interval never advances the time, so the loop would not end.
            var date = now.ToLocalTime().Date.Add(StartingFrom.Value);

            while (date < now)
            {
                date += BackupEvery.Value;
            }

            NextDue = date;
        }

        public static string SingletonId = "backup";
    }
}
