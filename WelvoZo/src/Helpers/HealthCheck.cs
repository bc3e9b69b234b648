/*
 * Builds the health score by running a fixed series of checks, each returning a Check through Make
 * or null. Try isolates the checks: one that throws is logged and left out, as is one that returns
 * null, and either way it costs no points. Run sums the points each check lost, subtracts that
 * from 100, maps the score to a grade, and orders the checks worst first. The check weights add up
 * to exactly 100. Several checks read state kept elsewhere: the last app-update listing, the
 * startup list, the antivirus detection and memory use.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// The score at the top: a plain check-up of the things that actually matter
    /// on a Windows PC, in what the customer can fix, turned into points and
    /// wording.
    /// </summary>
    public static class HealthCheck
    {
        public class Check
        {
            public string title, detail, status, action, actionLabel;
            /// <summary>
            /// points is the check's weight; lost is how much of it the current status costs.
            /// </summary>
            public int points, lost;
        }

        public class Result
        {
            public int score;
            public string grade;
            public List<Check> checks;
        }

        public static Result Run(DateTime? lastClean)
        {
            var checks = new List<Check>();
            Try(checks, () => DiskSpace());
            Try(checks, () => DriveHealth());
            Try(checks, () => Cleanliness(lastClean));
            Try(checks, () => StartupLoad());
            Try(checks, () => AppUpdateCheck());
            Try(checks, () => Antivirus());
            Try(checks, () => WindowsUpdates());
            Try(checks, () => Memory());
            Try(checks, () => RestoreProtection());

            // The worst possible loss is 100, so Max only keeps the score from going negative.
            // Example: one bad 15-point check plus one warn 10-point check gives 100 − 15 − 5 =
            // 80, which is "Good".
            var score = Math.Max(0, 100 - checks.Sum(c => c.lost));
            return new Result
            {
                score = score,
                grade = score >= 90 ? "Excellent" : score >= 75 ? "Good" : score >= 55 ? "Fair" : "Needs attention",
                checks = checks.OrderByDescending(c => c.lost).ToList()
            };
        }

        private static void Try(List<Check> checks, Func<Check> check)
        {
            // A null check is skipped, not scored as good, so a check that can't measure anything
            // neither helps nor hurts the score.
            try { var c = check(); if (c != null) checks.Add(c); }
            catch (Exception ex) { Program.LogError("Health check failed: " + ex.Message); }
        }

        /// <summary>
        /// bad loses all points and warn loses half, rounded down by integer division (15 → 7, 5 →
        /// 2). A good check never carries an action or label, even if one is passed in.
        /// </summary>
        private static Check Make(string title, int points, string status, string detail, string action = null, string actionLabel = null)
        {
            return new Check
            {
                title = title, points = points, status = status,
                lost = status == "bad" ? points : status == "warn" ? points / 2 : 0,
                detail = detail,
                action = status == "good" ? null : action, actionLabel = status == "good" ? null : actionLabel
            };
        }

        private static Check DiskSpace()
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
            // Free space as a whole percent, truncated: 49.9 GB free of 500 GB is 9%, which is
            // bad; exactly 10% is warn.
            var left = (int)(100.0 * drive.AvailableFreeSpace / drive.TotalSize);
            // 1073741824 is 2^30 bytes per GB.
            var detail = (drive.AvailableFreeSpace / 1073741824.0).ToString("0") + " GB free (" + left + "%)";
            return left < 10 ? Make("Disk space", 15, "bad", "Only " + detail + ". Windows slows down when the drive is nearly full.", "nav:disk", "See what's using space")
                : left < 20 ? Make("Disk space", 15, "warn", detail + ". Getting low.", "nav:disk", "See what's using space")
                : Make("Disk space", 15, "good", detail + ".");
        }

        // A drive failing is the most expensive thing a customer can be told to ignore.
        private static Check DriveHealth()
        {
            var worst = 0;
            using (var searcher = new System.Management.ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT HealthStatus FROM MSFT_PhysicalDisk"))
                foreach (System.Management.ManagementObject disk in searcher.Get())
                {
                    var health = Convert.ToInt32(disk["HealthStatus"]);
                    if (health <= 2) worst = Math.Max(worst, health); // above 2 is unknown
                }
            // worst holds the highest status seen among 0, 1 and 2; with no disks it stays 0 and
            // the check is good.
            return worst >= 2 ? Make("Drive health", 15, "bad", "A drive reports it's failing. Back up your files now and call PC Autotune.", "contact", "Get help")
                : worst == 1 ? Make("Drive health", 15, "warn", "A drive reports a warning. Make sure your files are backed up.", "aihelpdesk", "Ask the AI Help Desk")
                : Make("Drive health", 15, "good", "Drives report no problems.");
        }

        private static Check Cleanliness(DateTime? lastClean)
        {
            if (!lastClean.HasValue)
                return Make("Junk and clutter", 15, "warn", "This PC hasn't been cleaned by PC Autotune yet.", "startscan", "Scan & Clean");
            // Whole days, truncated: 14.9 days gives 14, still good; over 14 is warn and over 30
            // is bad.
            var days = (int)(DateTime.Now - lastClean.Value).TotalDays;
            return days > 30 ? Make("Junk and clutter", 15, "bad", "Last cleaned " + days + " days ago.", "startscan", "Scan & Clean")
                : days > 14 ? Make("Junk and clutter", 15, "warn", "Last cleaned " + days + " days ago.", "startscan", "Scan & Clean")
                : Make("Junk and clutter", 15, "good", days == 0 ? "Cleaned today." : "Cleaned " + days + (days == 1 ? " day" : " days") + " ago.");
        }

        // Run with Windows because those are what slow every start, not what you do later.
        private static Check StartupLoad()
        {
            // Only enabled items count; items switched off in StartupManager don't affect this
            // score.
            var count = StartupManager.List().Count(i => i.enabled);
            return count > 12 ? Make("Startup apps", 10, "bad", count + " apps start with Windows, which slows startup.", "nav:speedup", "Manage startup")
                : count > 8 ? Make("Startup apps", 10, "warn", count + " apps start with Windows.", "nav:speedup", "Manage startup")
                : Make("Startup apps", 10, "good", count + " apps start with Windows.");
        }

        // From the last check-for-updates, which the Speed Up tab runs.
        private static Check AppUpdateCheck()
        {
            var count = AppUpdates.LastCount();
            // Null covers both no listing within 7 days and an unreadable saved value; either is a
            // warn.
            if (count == null) return Make("App updates", 10, "warn", "Not checked recently. Outdated apps are a common way PCs get hacked.", "nav:speedup", "Check now");
            // 10 or more waiting is bad, 1 to 9 is warn, and 0 (after skipped ids are removed) is
            // good.
            return count >= 10 ? Make("App updates", 10, "bad", count + " apps have updates waiting.", "nav:speedup", "Update apps")
                : count > 0 ? Make("App updates", 10, "warn", count + (count == 1 ? " app has an update" : " apps have updates") + " waiting.", "nav:speedup", "Update apps")
                : Make("App updates", 10, "good", "All apps are up to date.");
        }

        private static Check Antivirus()
        {
            // Qualified with the namespace because inside this class the bare name Antivirus
            // refers to this method.
            var found = Helpers.Antivirus.Detect();
            var detail = Helpers.Antivirus.Describe(found);
            // No product protecting is bad; a protecting product that isn't up to date is only a
            // warn.
            if (found.protecting == null) return Make("Virus protection", 15, "bad", detail, "tool:security", "Open Windows Security");
            return Make("Virus protection", 15, found.protecting.upToDate ? "good" : "warn", detail, "tool:security", "Open Windows Security");
        }

        private static Check WindowsUpdates()
        {
            DateTime? latest = null;
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
                foreach (System.Management.ManagementObject fix in searcher.Get())
                {
                    DateTime d;
                    // Dates that don't parse with the invariant culture are ignored; the newest
                    // one that parses wins.
                    if (DateTime.TryParse(Convert.ToString(fix["InstalledOn"]), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) && (latest == null || d > latest))
                        latest = d;
                }
            if (latest == null) return null; // Couldn't read it; say nothing rather than "1000 days".
            // More than 90 days is bad and 46 to 90 is warn, with the age measured from the newest
            // date.
            var days = (int)(DateTime.Now - latest.Value).TotalDays;
            return days > 90 ? Make("Windows updates", 10, "bad", "No Windows updates installed in " + days + " days.", "updates:windows", "Check for updates")
                : days > 45 ? Make("Windows updates", 10, "warn", "Last Windows update was " + days + " days ago.", "updates:windows", "Check for updates")
                : Make("Windows updates", 10, "good", "Updated " + (days == 0 ? "today." : days + (days == 1 ? " day ago." : " days ago.")));
        }

        // An indicator, not a check: memory pressure clears when nothing is wrong.
        private static Check Memory()
        {
            // More than 90% in use is bad, 81–90% is warn, and 80% or less is good.
            var pct = MemoryOptimizer.Read().PercentUsed;
            return pct > 90 ? Make("Memory", 5, "bad", pct + "% of memory in use.", "startscan", "Free up memory")
                : pct > 80 ? Make("Memory", 5, "warn", pct + "% of memory in use.", "startscan", "Free up memory")
                : Make("Memory", 5, "good", pct + "% of memory in use.");
        }

        // The undo for registry cleaning; off means a cleaning is one-way.
        private static Check RestoreProtection()
        {
            // The 64-bit view is opened so the machine key is read directly even from a 32-bit
            // process.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore"))
            {
                // Only a value of exactly 1 counts as on; a missing key or value is off. This
                // check is never bad, so it costs at most 2 points.
                var on = key != null && Convert.ToInt32(key.GetValue("RPSessionInterval", 0)) == 1;
                return on ? Make("System Restore", 5, "good", "Turned on, so changes can be undone.")
                    : Make("System Restore", 5, "warn", "Turned off. PC Autotune turns it on the next time you clean.", "startscan", "Scan & Clean");
            }
        }
    }
}
