/*
 * Exercises the cleanup, startup, saved-state and reading code directly, setting up only what each
 * test reads. Files go in a Scratch folder under the temp path, registry values go through Reg and
 * are removed on dispose, and the current folder is changed where a path resolves against it. File
 * ages are set through last-write times in days, so each age threshold is tested on both sides.
 * Results are checked through what the code returns: names found by Scan, bytes freed by Clean,
 * status strings and the text built for people.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using WelvoZo;
using WelvoZo.AI;
using WelvoZo.Helpers;
using Xunit;

public class TempFileTests
{
    // A source with the base's rules and one folder of the test's own; IE's protected name.
    private class Source : TempFileSource
    {
        private readonly string folder;
        public Source(int age, string folder) : base(age) { this.folder = folder; }
        public override string Name => "Test";
        protected override string[] ProtectedFiles => new[] { "index.dat" };
        /// <summary>
        /// Adds the same folder twice, then a null and a folder that doesn't exist, so Scan has to
        /// cope with duplicates, nulls and missing folders.
        /// </summary>
        protected override void GetDirectories() { AddDirs(folder); AddDirs(folder); AddDirs(null); AddDirs(folder + "/missing"); }
    }

    [Fact]
    public void ScanFindsOldFilesLessProtectedOnesAndCleanSkipsWhatItCantDelete()
    {
        using (var dir = new Scratch())
        {
            string old = dir.File("cache/old.tmp", 3, 1000);
            string stuck = dir.File("cache/sub/stuck.tmp", 3, 50);
            dir.File("cache/new.tmp", 0);
            dir.File("cache/index.dat", 3);

            // With a one-day threshold, new.tmp (written now) is too young and index.dat is
            // protected. stuck.tmp sits in a subfolder, so subfolders are scanned too.
            Assert.Equal(new[] { "old.tmp", "stuck.tmp" }, new Source(1, dir.Dir + "/cache").Scan().Select(f => f.Name).OrderBy(n => n));
            // With age 0, every file except index.dat counts: three in all. The doubled AddDirs
            // adds no duplicates.
            Assert.Equal(3, new Source(0, dir.Dir + "/cache").Scan().Count);

            // chattr +i makes the file immutable, so deleting it fails and Clean must carry on
            // past the error.
            Process.Start("chattr", "+i \"" + stuck + "\"").WaitForExit();
            try
            {
                // Clean returns the bytes it freed: only old.tmp's 1000, not stuck.tmp's 50.
                Assert.Equal(1000, new Source(1, dir.Dir + "/cache").Clean());
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(stuck));
            }
            finally { Process.Start("chattr", "-i \"" + stuck + "\"").WaitForExit(); }
        }
    }

    [Fact]
    public void UserAndBrowserSourcesFindTheirFoldersFromTheRegistry()
    {
        // A made-up SID. Its ProfileList key and its HKEY_USERS key are both registered whole, so
        // Reg deletes them with everything under them.
        const string sid = "S-1-5-21-9900-1001";
        using (var dir = new Scratch())
        using (var reg = new Reg()
            .Key(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid)
            .Key(RegistryHive.Users, sid))
        {
            // Both values are expandable strings, so finding the temp folder means expanding
            // %USERPROFILE% in TEMP to the profile path.
            reg.Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "ProfileImagePath", dir.Dir + "/home", RegistryValueKind.ExpandString)
               .Set(RegistryHive.Users, sid + @"\Environment", "TEMP", @"%USERPROFILE%\AppData\Local\Temp", RegistryValueKind.ExpandString);
            // The paths as the code builds them: a '\' is a plain character here.
            dir.File(@"home\AppData\Local\Temp/a.tmp", 2);
            // This file sits in the browser profile's Cache folder. Preferences beside it is left
            // out of the scan, even at age 0.
            dir.File(@"home\AppData\Local\Google\Chrome\User Data\Default/Cache/f_0001", 2);
            dir.File(@"home\AppData\Local\Google\Chrome\User Data\Default/Preferences", 2);

            // a.tmp is two days old against a one-day threshold.
            Assert.Equal(new[] { "a.tmp" }, new UserTempFileSource(1).Scan().Select(f => f.Name));
            Assert.Equal(new[] { "f_0001" }, new ChromeTempFileSource(0).Scan().Select(f => f.Name));
        }
    }

    [Fact]
    public void CleanupSourcesFindsEachCategory()
    {
        // Uses no test data, so the groups and the order of names within each group are compared
        // as fixed lists.
        var sources = CleanupSources.Find();
        var groups = sources.GroupBy(s => s.Group).ToDictionary(g => g.Key, g => g.Select(s => s.Name).ToList());

        Assert.Equal(new[] { "Windows temp folder", "User temp folders", "Internet Explorer and Office cache" }, groups["Temporary files"]);
        Assert.Equal(new[] { "Firefox", "Opera", "Google Chrome", "Microsoft Edge", "Brave", "Vivaldi", "Chromium" }, groups["Browser caches"]);
        Assert.Equal(new[] { "Graphics shader caches", "Microsoft Teams (classic)", "Discord", "Slack" }, groups["App caches"]);
        Assert.Equal(new[] { "Error reports", "Crash dumps", "Windows setup logs" }, groups["Windows logs and crash reports"]);
        Assert.Equal(new[] { "Windows Update downloads" }, groups["Windows Update downloads"]);
    }

    [Fact]
    public void ClearTempFilesDeletesOldFilesOfTheTempFolder()
    {
        using (var dir = new Scratch())
        {
            string old = dir.File("old.log", 2);
            string recent = dir.File("recent.log", 0);

            // The upper-case id still finds the fix, so the lookup ignores case.
            string result = FixActions.Find("CLEAR_TEMP_FILES").Run();

            Assert.StartsWith("Deleted ", result);
            Assert.False(File.Exists(old));
            // A file zero days old is under the age limit, so recent.log stays while the
            // two-day-old old.log goes.
            Assert.True(File.Exists(recent));
            // An id with no fix gives null, not an exception.
            Assert.Null(FixActions.Find("format_disk"));
        }
    }
}

public class StartupTests
{
    [Fact]
    public void ListShowsARunValueAndSetEnabledSwitchesIt()
    {
        // The StartupApproved value that sits beside a Run value.
        const string approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        using (var reg = new Reg().Set(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "WelvoZoTestApp", "\"C:\\Apps\\Spotify.exe\" /minimized"))
        {
            // Each line is indented two spaces, then the name, a colon and the command line
            // unchanged.
            Assert.Contains("  WelvoZoTestApp: \"C:\\Apps\\Spotify.exe\" /minimized", DiagnosticTools.GetStartupPrograms());
            // An item's id is its hive and value name joined by a bar. The list is read again on
            // each call, so each assert sees the registry as it is now.
            Func<StartupManager.Item> item = () => StartupManager.List().Single(i => i.id == "HKCU|WelvoZoTestApp");
            // There is no StartupApproved value yet, and the item still reads as enabled.
            Assert.True(item().enabled);
            Assert.Equal("High", item().impact);

            // A twelve-byte StartupApproved value of zeros, for SetEnabled to rewrite.
            reg.Set(RegistryHive.CurrentUser, approved, "WelvoZoTestApp", new byte[12], RegistryValueKind.Binary);
            StartupManager.SetEnabled("HKCU|WelvoZoTestApp", false);
            Assert.False(item().enabled);
            // Disabling writes 3 into the first byte of that value.
            Assert.Equal(3, ((byte[])Reg.Get(RegistryHive.CurrentUser, approved, "WelvoZoTestApp"))[0]);

            StartupManager.SetEnabled("HKCU|WelvoZoTestApp", true);
            Assert.True(item().enabled);
        }
    }
}

public class SavedStateTests
{
    [Fact]
    public void AppUpdatesRemembersWhatIsWaitingLessSkipped()
    {
        using (var reg = new Reg().Settings("AppUpdates", "").Settings("AppUpdatesSkip", ""))
        {
            AppUpdates.Remember(new[] { "Git.Git", "Mozilla.Firefox", "7zip.7zip" });
            // The duplicate and the blank id are dropped, leaving one skipped id.
            AppUpdates.SetSkipped(new[] { "7zip.7zip", " ", "7zip.7zip" });

            Assert.Equal(new[] { "7zip.7zip" }, AppUpdates.Skipped());
            // LastCount leaves skipped ids out: 3 remembered less 1 skipped gives 2.
            Assert.Equal(2, AppUpdates.LastCount());

            // The record was written eight days ago, so LastCount gives null instead of its count
            // of 4.
            reg.Settings("AppUpdates", JsonConvert.SerializeObject(new { count = 4, ids = new string[0], when = DateTime.Now.AddDays(-8).ToString("o") }));
            Assert.Null(AppUpdates.LastCount());
            // Unreadable JSON reads as nothing skipped rather than an error.
            reg.Settings("AppUpdatesSkip", "not json");
            Assert.Empty(AppUpdates.Skipped());
        }
    }

    [Fact]
    public void HealthCheckScoresTheRegistryChecks()
    {
        using (var pc = new Pc())
        using (var reg = new Reg().Settings("AppUpdates", JsonConvert.SerializeObject(new { count = 12, ids = Enumerable.Range(0, 12).Select(i => "app" + i), when = DateTime.Now.ToString("o") })))
        {
            // The last cleaning was 40 days ago, which is graded bad and reported in whole days.
            var result = HealthCheck.Run(DateTime.Now.AddDays(-40));
            Func<string, HealthCheck.Check> check = title => result.checks.Single(c => c.title == title);

            Assert.Equal("bad", check("Junk and clutter").status);
            Assert.Equal("Last cleaned 40 days ago.", check("Junk and clutter").detail);
            // Twelve waiting updates, recorded just now, grade App updates bad.
            Assert.Equal("bad", check("App updates").status);
            // With no RPSessionInterval value, System Restore is only a warning.
            Assert.Equal("warn", check("System Restore").status);
            Assert.Equal("good", check("Startup apps").status);
            // The score is 100 less what each check lost.
            Assert.Equal(100 - result.checks.Sum(c => c.lost), result.score);

            // An RPSessionInterval of 1 turns System Restore good.
            reg.Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "RPSessionInterval", 1, RegistryValueKind.DWord);
            result = HealthCheck.Run(DateTime.Now);
            Assert.Equal("good", check("System Restore").status);
            Assert.Equal("Cleaned today.", check("Junk and clutter").detail);
            // With no last cleaning date, the detail says PC Autotune never cleaned the PC.
            Assert.Equal("This PC hasn't been cleaned by PC Autotune yet.", HealthCheck.Run(null).checks.Single(c => c.title == "Junk and clutter").detail);
        }
    }
}

public class ReadingTests
{
    [Fact]
    public void CrashHistoryDescribesStopCodes()
    {
        // Two crashes share a stop code, one code has no known meaning, and one crash is not a
        // blue screen.
        var crashes = new List<CrashHistory.Crash>
        {
            new CrashHistory.Crash { BlueScreen = true, StopCode = "0x0000009F" },
            new CrashHistory.Crash { BlueScreen = true, StopCode = "0x0000009F" },
            new CrashHistory.Crash { BlueScreen = true, StopCode = "0x12345678" },
            new CrashHistory.Crash { BlueScreen = false }
        };
        // Crashes with the same code are counted together, with the meaning appended when one is
        // known. A crash without a blue screen is a sudden shut-off. Groups are joined by
        // semicolons, and a count of one is singular.
        Assert.Equal("2 blue screens with stop code 0x0000009F (a driver didn't handle sleep or wake-up properly, often the graphics, Wi-Fi or chipset driver); " +
                     "1 blue screen with stop code 0x12345678; 1 sudden shut-off (the power was cut, the PC froze, or the power button was held down)",
                     CrashHistory.Describe(crashes));
        // The lower-case hex finds the same meaning, so the lookup ignores case.
        Assert.Equal("a memory problem: the memory (RAM) or a driver", CrashHistory.Meaning("0x0000004e"));
        // A null code gives a null meaning, not an error.
        Assert.Null(CrashHistory.Meaning(null));
    }

    [Fact]
    public void MiniDumpsListsRecentDumpFilesNewestFirst()
    {
        string here = Directory.GetCurrentDirectory();
        using (var dir = new Scratch())
        {
            // The Windows folder is "" here, so the code looks in Minidump under the current folder.
            dir.File("Minidump/120926-7000-01.dmp", 2);
            dir.File("Minidump/121026-7100-01.dmp", 1);
            // Forty days old, so it falls outside the 7-day window.
            dir.File("Minidump/110126-6000-01.dmp", 40);
            // Recent, but not a .dmp file, so it is left out.
            dir.File("Minidump/notes.txt", 1);
            // The current folder is process-wide, so it is put back in finally.
            Directory.SetCurrentDirectory(dir.Dir);
            try
            {
                // Newest first: one day old comes before two days old. Each entry begins with the
                // file name, then a space.
                Assert.Equal(new[] { "121026-7100-01.dmp", "120926-7000-01.dmp" }, CrashHistory.MiniDumps(7).Select(d => d.Split(' ')[0]));
            }
            finally { Directory.SetCurrentDirectory(here); }
        }
    }

    [Fact]
    public void HalfYearsRoundsUpToTheNextHalf()
    {
        // Ages round up to the next half year: 1.2 becomes 1½ and 3.6 becomes 4. Anything under 1
        // has its own wording, and exactly 1 stays 1.
        Assert.Equal("under a year old", AssetInfo.HalfYears(0.9));
        Assert.Equal("1 year old", AssetInfo.HalfYears(1));
        Assert.Equal("1½ years old", AssetInfo.HalfYears(1.2));
        Assert.Equal("4 years old", AssetInfo.HalfYears(3.6));
    }

    [Fact]
    public void RemoteCommandIsReadAndCheckedBeforeItsSignature()
    {
        // One hour ahead, in UTC with a trailing Z.
        string future = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        // The three values after /remote are the id, the expiry and the signature. The /silent
        // before it doesn't get in the way.
        var command = RemoteCommand.FromCommandLine(new[] { "/silent", "/remote", "1234567890123456789", future, "c2ln" });
        Assert.Equal("1234567890123456789", command.Id);
        Assert.Equal("c2ln", command.Signature);
        // Without a signature, no command is made.
        Assert.Null(RemoteCommand.FromCommandLine(new[] { "/remote", "1234567890123456789", future }));

        // The id's form is checked: five digits are rejected, while the 19-digit id above passes.
        Assert.Equal("the request ID isn't in the expected form", new RemoteCommand { Id = "12345", Expires = future }.Problem("device-1"));
        // An empty device id means the PC hasn't joined.
        Assert.Equal("this PC hasn't joined the company's list yet", command.Problem(""));
        // An expiry that doesn't parse is quoted back in the message.
        Assert.Equal("the expiry time isn't in the expected form (tomorrow)", new RemoteCommand { Id = command.Id, Expires = "tomorrow" }.Problem("device-1"));
        // One minute in the past counts as expired.
        Assert.Equal("the request expired", new RemoteCommand { Id = command.Id, Expires = DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ") }.Problem("device-1"));
    }
}
