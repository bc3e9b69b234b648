using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelvoZo.Notify
{
    /// <summary>
    /// Tells the person when a scheduled tune-up didn't run because the PC was
    /// off or asleep. The main app keeps the schedule in its settings key:
    /// TuneUpNext (when the next one is due) and TuneUpLast (when one last finished).
    /// </summary>
    internal static class TuneUpReminder
    {
        /// <summary>The scheduled time that passed with no tune-up and no reminder yet, or null.</summary>
        public static DateTime? Missed()
        {
            DateTime? next, last;
            // Reads the 64-bit view so the main app's settings are found even from a 32-bit
            // process. A missing key leaves both times null.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Program.SettingsKey))
            {
                next = Time(key?.GetValue("TuneUpNext"));
                last = Time(key?.GetValue("TuneUpLast"));
            }
            // Only a due time already in the past counts. With no schedule, or one still ahead,
            // there is nothing to remind of.
            if (next == null || next.Value > DateTime.UtcNow) return null;
            // A run that finished at or after the due time means the tune-up did happen.
            if (last != null && last.Value >= next.Value) return null;
            // The per-user mark holds the due time already reminded of, so each missed time is
            // shown once per user.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Program.UserKey))
                if (Time(key?.GetValue("TuneUpReminded")) == next) return null;
            // Times are compared in UTC but returned in local time for display. Show converts back
            // before comparing.
            return next.Value.ToLocalTime();
        }

        public static void Show(DateTime when)
        {
            Application.Run(new CornerWindow(
                "Your scheduled tune-up didn't run",
                "Your tune-up was due " + when.ToString("dddd, MMMM d 'at' h:mm tt", CultureInfo.CurrentCulture) +
                ", but it didn't run because the PC was off or asleep. It will run at the next scheduled time. There's nothing you need to do.",
                new[] { "OK" }));

            // Only the schedule's own time is remembered, so a test reminder leaves it alone.
            using (RegistryKey settings = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Program.SettingsKey))
                if (Time(settings?.GetValue("TuneUpNext")) != when.ToUniversalTime()) return;
            // Created if missing, since the first reminder for this user has no key yet.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Program.UserKey))
                key.SetValue("TuneUpReminded", when.ToString("o"));
        }

        // A round-trip ("o") time, in UTC.
        private static DateTime? Time(object value)
        {
            // A missing or unreadable value gives null. A time written with an offset is turned
            // back to UTC, so it compares equal to the UTC schedule time.
            return DateTime.TryParse(Convert.ToString(value), null, DateTimeStyles.RoundtripKind, out DateTime at)
                ? at.ToUniversalTime() : (DateTime?)null;
        }
    }
}
