/*
 * Runs the notifier's Main through Notifier.Run, which reads each window it opens and closes it by
 * the named button. State goes in through the registry: the alerts and their check time under
 * SOFTWARE\WelvoZo, and the notifier's per-user Seen, Snooze and TuneUpReminded values under the
 * user key. Reg removes all of it after each test. Each test runs Main several times in a row, so
 * what one run writes decides what the next run shows.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The notifier, started through its Main; its windows are read and closed as a person would.
public class NotifierTests
{
    /// <summary>
    /// The machine-wide settings key, and the per-user key where the notifier keeps what it has
    /// shown.
    /// </summary>
    private const string Settings = @"SOFTWARE\WelvoZo", User = @"Software\WelvoZo\Notify";

    /// <summary>
    /// Builds the Alerts JSON from "id:level" pairs: "drive:bad" gives id drive, level bad and
    /// title "Alert drive".
    /// </summary>
    private static string Alerts(params string[] idLevels) => "[" + string.Join(",", idLevels.Select(a =>
        "{\"id\":\"" + a.Split(':')[0] + "\",\"level\":\"" + a.Split(':')[1] + "\",\"title\":\"Alert " + a.Split(':')[0] + "\",\"detail\":\"Details.\"}")) + "]";

    /// <summary>
    /// The check time is stored in UTC. The user key is marked for whole deletion, so whatever the
    /// notifier writes there goes too.
    /// </summary>
    private static Reg State(string alerts, DateTime checkedAt) => new Reg()
        .Settings("Alerts", alerts).Settings("AlertsChecked", checkedAt.ToUniversalTime().ToString("o"))
        .Key(RegistryHive.CurrentUser, User);

    [Fact]
    public void InstallAndUninstallTheLogonTask()
    {
        // Puts stubs/bin first on PATH, so schtasks comes from there; the assertions below read
        // its tasks from the SCHTASKS_FILE file.
        Stubs.OnPath();
        using (var dir = new Scratch())
        {
            string tasks = Path.Combine(dir.Dir, "tasks");
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", tasks);
            try
            {
                Assert.Equal(0, Notifier.Run(new[] { "/install" }).Item1);
                // Exactly one task line: the name, ONLOGON and the quoted program path, separated
                // by tabs.
                Assert.Matches("^PC Autotune Notify\tONLOGON\t\".*\"\n$", File.ReadAllText(tasks));
                Assert.Equal(0, Notifier.Run(new[] { "/uninstall" }).Item1);
                Assert.Equal("", File.ReadAllText(tasks));
                // Uninstalling a task that is already gone exits with 1.
                Assert.Equal(1, Notifier.Run(new[] { "/uninstall" }).Item1);
            }
            finally { Environment.SetEnvironmentVariable("SCHTASKS_FILE", null); }
        }
    }

    [Fact]
    public void AlertsAreShownOnceAndASeriousOneAgainAfterThreeDays()
    {
        using (var reg = State(Alerts("drive:bad", "disk:warn"), DateTime.Now))
        {
            // Both alerts appear in one window, and Got it closes it.
            var run = Notifier.Run(new string[0], "Got it");
            Assert.Contains("Your PC needs attention: 2 problems\nAlert drive\nDetails.\nAlert disk", Assert.Single(run.Item2));
            // The alerts were already seen today, so nothing shows.
            Assert.Empty(Notifier.Run(new string[0]).Item2);

            string today = DateTime.Today.ToString("yyyy-MM-dd"), threeDaysAgo = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");
            // disk, a warning seen three days ago, stays quiet. The fixed entry is no longer among
            // the alerts and is dropped from Seen.
            reg.Set(RegistryHive.CurrentUser, User, "Seen", "drive=" + today + ";disk=" + threeDaysAgo + ";fixed=" + threeDaysAgo);
            Assert.Empty(Notifier.Run(new string[0]).Item2);
            Assert.Equal("drive=" + today + ";disk=" + threeDaysAgo, Reg.Get(RegistryHive.CurrentUser, User, "Seen"));

            reg.Set(RegistryHive.CurrentUser, User, "Seen", "drive=" + threeDaysAgo + ";disk=" + threeDaysAgo);
            // The serious alert seen three days ago shows again, and both dates move to today.
            Assert.Single(Notifier.Run(new string[0], "Got it").Item2);
            Assert.Equal("drive=" + today + ";disk=" + today, Reg.Get(RegistryHive.CurrentUser, User, "Seen"));
        }
    }

    [Fact]
    public void RemindMeTomorrowSnoozesAndOldAlertsAreIgnored()
    {
        using (var reg = State(Alerts("drive:bad"), DateTime.Now))
        {
            // Remind me tomorrow stores tomorrow's date as Snooze.
            Assert.Single(Notifier.Run(new string[0], "Remind me tomorrow").Item2);
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), Reg.Get(RegistryHive.CurrentUser, User, "Snooze"));
            Assert.Empty(Notifier.Run(new string[0]).Item2);

            // With the snooze set to today and the alerts last checked eight days ago, no window
            // opens.
            reg.Set(RegistryHive.CurrentUser, User, "Snooze", DateTime.Today.ToString("yyyy-MM-dd"))
               .Settings("AlertsChecked", DateTime.UtcNow.AddDays(-8).ToString("o"));
            Assert.Empty(Notifier.Run(new string[0]).Item2);
        }
    }

    [Fact]
    public void AMissedTuneUpIsRemindedOnce()
    {
        using (var reg = State("", DateTime.Now))
        {
            // Due 20 hours ago, with the last run a week before that, so the tune-up was missed.
            DateTime due = DateTime.Now.AddHours(-20);
            reg.Settings("TuneUpNext", due.ToString("o")).Settings("TuneUpLast", due.AddDays(-7).ToString("o"));
            string shown = Assert.Single(Notifier.Run(new string[0]).Item2);
            // The due time is written out as the weekday, month, day and 12-hour time.
            Assert.Contains("Your tune-up was due " + due.ToString("dddd, MMMM d 'at' h:mm tt") + ", but it didn't run because the PC was off or asleep. It will run at the next scheduled time.", shown);
            // A given due time is reminded only once.
            Assert.Empty(Notifier.Run(new string[0]).Item2);

            // A different missed due time is reminded again.
            reg.Settings("TuneUpNext", due.AddHours(-1).ToString("o"));
            Assert.Single(Notifier.Run(new string[0]).Item2);
            // The last run is later than the due time, so nothing was missed.
            reg.Settings("TuneUpNext", due.AddHours(-2).ToString("o")).Settings("TuneUpLast", due.ToString("o"));
            Assert.Empty(Notifier.Run(new string[0]).Item2);
            // Due in the future with no last run, so there is nothing to remind.
            reg.Settings("TuneUpNext", DateTime.Now.AddHours(1).ToString("o")).Settings("TuneUpLast", "");
            Assert.Empty(Notifier.Run(new string[0]).Item2);

            string reminded = (string)Reg.Get(RegistryHive.CurrentUser, User, "TuneUpReminded");
            // /testtune shows the reminder without changing TuneUpReminded.
            Assert.Contains("didn't run", Assert.Single(Notifier.Run(new[] { "/testtune" }).Item2));
            Assert.Equal(reminded, Reg.Get(RegistryHive.CurrentUser, User, "TuneUpReminded"));
        }
    }

    [Fact]
    public void ConfirmationsShowTheirText()
    {
        using (new Reg().Settings("CloudPlan", "business").Settings("CloudCompany", "Contoso").Key(RegistryHive.CurrentUser, User))
        {
            // A business plan names the company's IT team, and the text after /done is appended.
            Assert.Equal("PC Autotune tune-up has just completed\nThe IT team at Contoso ran a tune-up on this PC in the background. Freed 2 GB. There's nothing you need to do.\nOK",
                Assert.Single(Notifier.Run(new[] { "/done", "Freed 2 GB." }).Item2));
            Assert.StartsWith("PC Autotune tuned up your PC\nYour scheduled tune-up ran in the background while you were away. There's nothing",
                Assert.Single(Notifier.Run(new[] { "/done", "/scheduled" }).Item2));
            Assert.StartsWith("PC Autotune updated itself\nPC Autotune is now version 1.2.3.",
                Assert.Single(Notifier.Run(new[] { "/updated", "1.2.3" }).Item2));
            // /test shows a sample alert.
            Assert.Contains("A drive is failing", Assert.Single(Notifier.Run(new[] { "/test" }).Item2));
        }
    }
}
