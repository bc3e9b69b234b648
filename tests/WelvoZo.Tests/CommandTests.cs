using System;
using System.IO;
using System.Linq;
using WelvoZo.AI;
using WelvoZo.Helpers;
using Xunit;

// The jobs that run Windows' commands, through their stand-ins in stubs/bin.
public class CommandTests
{
    public CommandTests() => Stubs.OnPath();

    [Fact]
    public void AppUpdatesFindsAndUpdatesThroughWinget()
    {
        using (var dir = new Scratch())
        using (var reg = new Reg().Settings("AppUpdates", "").Settings("AppUpdatesSkip", ""))
        {
            string apps = Path.Combine(dir.Dir, "apps.txt");
            // A copy, because Update removes the app from the list (Find then returns 2), and the
            // shared data file must stay whole.
            File.Copy(Path.Combine(Stubs.Root, "bin", "winget-apps.txt"), apps);
            Environment.SetEnvironmentVariable("WINGET_APPS", apps);
            try
            {
                Assert.True(AppUpdates.IsAvailable);
                var found = AppUpdates.Find();
                Assert.Equal(new[] { "Mozilla.Firefox", "Git.Git", "Notepad++.Notepad++" }, found.Select(a => a.id));
                var notepad = found[2];
                Assert.Equal(new[] { "Notepad++ (64-bit x64)", "8.6.9", "8.7.1" }, new[] { notepad.name, notepad.version, notepad.available });
                // LastCount gives the count from the last Find, here 3.
                Assert.Equal(3, AppUpdates.LastCount());

                // Null means the update succeeded. A failure returns winget's message instead.
                Assert.Null(AppUpdates.Update("Git.Git"));
                Assert.Equal(2, AppUpdates.Find().Count);
                Assert.Equal("No installed package found matching input criteria.", AppUpdates.Update("Contoso.App"));
            }
            finally { Environment.SetEnvironmentVariable("WINGET_APPS", null); }
        }
    }

    [Fact]
    public void AppUpdatesIsNotAvailableWithoutWingetOrWhenItStalls()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        // With no winget on PATH, the feature reports itself unavailable.
        Environment.SetEnvironmentVariable("PATH", "/nowhere");
        try { Assert.False(AppUpdates.IsAvailable); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // A winget that hangs is stopped after --version's 30 seconds.
        using (var dir = new Scratch())
        {
            // This script sleeps 90 s, well past the 30 s limit, so only a timeout makes
            // IsAvailable false.
            File.WriteAllText(Path.Combine(dir.Dir, "winget"), "#!/bin/sh\nexec sleep 90\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(dir.Dir, "winget") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir.Dir + ":" + path);
            try { Assert.False(AppUpdates.IsAvailable); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }

    [Fact]
    public void NetworkAndExplorerFixesRunTheirCommands()
    {
        Assert.Equal("ipconfig /flushdns: exit code 0. Successfully flushed the DNS Resolver Cache.", FixActions.Find("flush_dns").Run());
        Assert.Equal("ipconfig /release: exit code 0. Released the IP address of every adapter." + Environment.NewLine +
                     "ipconfig /renew: exit code 0. Renewed the IP address of every adapter.", FixActions.Find("renew_ip_address").Run());
        var reset = FixActions.Find("reset_network_stack");
        Assert.True(reset.NeedsRestart);
        Assert.Equal("netsh winsock reset: exit code 0. Successfully reset the Winsock Catalog. You must restart the computer in order to complete the reset." + Environment.NewLine +
                     "netsh int ip reset: exit code 0. Resetting TCP/IP settings, OK! Restart the computer to complete this action.", reset.Run());
        Assert.Equal("Windows Explorer restarted.", FixActions.Find("restart_explorer").Run());
    }
}
