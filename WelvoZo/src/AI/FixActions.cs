/*
 * Builds a fixed catalogue of repair actions once, in the static constructor, and exposes it
 * through All and the id lookup in Find. Each catalogue entry pairs display text with a Run
 * delegate that points at one of the private helpers below. Some helpers stop services, kill
 * processes or delete files. Network actions go through RunCommand, which runs a console tool
 * hidden and folds its exit code and output into the result line. Callers only ever receive a
 * plain-English string describing what happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using VTRegScan;

namespace WelvoZo.AI
{
  // The pre-approved repair library: the only fix actions the Help Desk can run. An action
  // is picked BY ID (fix_id) from this catalogue - it can never be invented or extended.
  // Each action's Run delegate is the exact action.
  //
  // Why a fixed list, not a "shell command" tool: a closed library caps the blast radius at
  // "guided use of these specific, well-understood repairs".
  public class FixAction
  {
    /// <summary>
    /// Find compares this case-insensitively, so "Flush_DNS" selects flush_dns.
    /// </summary>
    public string Id;
    public string Title;
    public string WhatItDoes; // plain English
    /// <summary>
    /// Only reset_network_stack sets this; every other action keeps the default false.
    /// </summary>
    public bool NeedsRestart;
    /// <summary>
    /// Two-step actions join two RunCommand results with a newline, so one Run can return several
    /// lines.
    /// </summary>
    public Func<string> Run;  // execute; returns a plain-English result line
  }

  public static class FixActions
  {
    /// <summary>
    /// Assigned exactly once at the end of the static constructor; its order is the order of the
    /// Add calls.
    /// </summary>
    public static readonly IReadOnlyList<FixAction> All;

    // Finds an action by id, or null for an unknown id.
    public static FixAction Find(string id)
    {
      // Returns the first match in catalogue order; a null or unlisted id matches no entry and
      // yields null.
      return All.FirstOrDefault(f => String.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static string CreateRestorePoint()
    {
      var restore = new cRestore();
      // The returned message depends only on this bool; the string argument is the description
      // passed to StartRestore.
      bool ok = restore.StartRestore("PC Autotune AI Help Desk");
      return ok
          ? "Restore point requested. If one was already made in the last 24 hours, Windows keeps that one instead."
          : "Could not create a restore point. System Restore may be turned off on this PC.";
    }

    private static string RestartPrintSpooler()
    {
      var sb = new StringBuilder();
      using (var svc = new ServiceController("Spooler"))
      {
        // Stop is skipped when the service is already stopped, because calling Stop on a stopped
        // service throws. If it does not stop within 30 seconds, WaitForStatus throws and no queue
        // files are touched.
        if (svc.Status != ServiceControllerStatus.Stopped)
        {
          svc.Stop();
          svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        sb.AppendLine("Print Spooler stopped.");

        // Queue files are deleted only after the spooler has stopped, so they are no longer held
        // open.
        string queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool\\PRINTERS");
        int deleted = 0;
        if (Directory.Exists(queue))
        {
          foreach (string f in Directory.GetFiles(queue))
          {
            // A failed delete is skipped and not counted, so the reported number covers only the
            // files actually removed.
            try { File.Delete(f); deleted++; } catch { }
          }
        }
        sb.AppendLine($"Removed {deleted} stuck print job file(s).");

        // The spooler is started again even when no job files were found.
        svc.Start();
        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        sb.AppendLine("Print Spooler started.");
      }
      return sb.ToString();
    }

    private static string RestartExplorer()
    {
      // This kills every process named explorer, which closes the taskbar and any open File
      // Explorer windows together.
      foreach (var p in System.Diagnostics.Process.GetProcessesByName("explorer"))
      {
        try { p.Kill(); p.WaitForExit(10000); } catch { }
      }
      // The pause gives Windows time to relaunch the shell before the check below.
      Thread.Sleep(3000);
      // If Explorer is the user's shell, Windows relaunches it on its own. If it didn't
      // (rare), start it ourselves so the desktop comes back.
      if (System.Diagnostics.Process.GetProcessesByName("explorer").Length == 0)
        System.Diagnostics.Process.Start("explorer.exe");
      return "Windows Explorer restarted.";
    }

    private static string ClearTempFiles()
    {
      // Example: at 10:00 Tuesday, a file last written at 09:00 Monday is deleted, but one written
      // at 11:00 Monday is kept.
      DateTime cutoff = DateTime.Now.AddDays(-1);
      long freedBytes = 0;
      int deleted = 0;
      string[] roots = {
        Path.GetTempPath(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
      };
      // Distinct drops root strings that are equal when case is ignored, and Where drops roots
      // that do not exist.
      foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
      {
        foreach (string f in FilesUnder(root))
        {
          try
          {
            var info = new FileInfo(f);
            if (info.LastWriteTime > cutoff) continue; // still in use / recent
            // The size is read before Delete so the freed total counts only files that were
            // actually removed.
            long size = info.Length;
            info.Delete();
            freedBytes += size;
            deleted++;
          }
          catch { } // in use / no access - skip
        }
      }
      // Example: 5,242,880 freed bytes divided by 1,048,576 gives "5.0 MB".
      return $"Deleted {deleted} temporary file(s), freeing {freedBytes / (1024.0 * 1024.0):F1} MB.";
    }

    // Every file under folder; a subfolder that can't be read is skipped, not the whole folder.
    private static List<string> FilesUnder(string folder)
    {
      var files = new List<string>();
      try
      {
        // If listing this folder fails partway, files already added are kept; a failing subfolder
        // returns only what it gathered.
        files.AddRange(Directory.GetFiles(folder));
        foreach (string sub in Directory.GetDirectories(folder)) files.AddRange(FilesUnder(sub));
      }
      catch { } // no access - skip
      return files;
    }

    private static string RunCommand(string fileName, string arguments)
    {
      var psi = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      using (var proc = System.Diagnostics.Process.Start(psi))
      {
        // Stdout comes first and stderr follows directly, with no separator between them.
        string output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
        proc.WaitForExit(60000);
        output = output.Trim();
        // Example: 2,000 characters of output become the first 1,500 characters plus "...".
        if (output.Length > 1500) output = output.Substring(0, 1500) + "...";
        return $"{fileName} {arguments}: exit code {proc.ExitCode}. {output}";
      }
    }

    static FixActions()
    {
      var list = new List<FixAction>();
      list.Add(new FixAction
      {
        Id = "create_restore_point",
        Title = "Create a System Restore point",
        WhatItDoes = "Saves a snapshot of Windows settings so any later change can be undone with System Restore. Takes about a minute.",
        Run = CreateRestorePoint
      });
      list.Add(new FixAction
      {
        Id = "flush_dns",
        Title = "Clear the DNS cache",
        WhatItDoes = "Clears Windows' saved list of website addresses. Fixes websites that won't load or load the wrong page. Harmless.",
        Run = () => RunCommand("ipconfig", "/flushdns")
      });
      list.Add(new FixAction
      {
        Id = "renew_ip_address",
        Title = "Renew the network connection",
        WhatItDoes = "Asks the router for a fresh network address. The internet will drop for a few seconds.",
        Run = () => RunCommand("ipconfig", "/release") + Environment.NewLine + RunCommand("ipconfig", "/renew")
      });
      list.Add(new FixAction
      {
        Id = "reset_network_stack",
        Title = "Reset Windows network settings",
        WhatItDoes = "Resets Windows' internet settings (Winsock and TCP/IP) to factory defaults. Fixes stubborn connection problems. Requires a restart, and custom network settings such as a fixed IP address may need to be set again.",
        NeedsRestart = true,
        Run = () => RunCommand("netsh", "winsock reset") + Environment.NewLine + RunCommand("netsh", "int ip reset")
      });
      list.Add(new FixAction
      {
        Id = "restart_print_spooler",
        Title = "Restart printing and clear stuck print jobs",
        WhatItDoes = "Restarts the Windows printing service and deletes any print jobs that are stuck in the queue. Documents waiting to print will need to be printed again.",
        Run = RestartPrintSpooler
      });
      list.Add(new FixAction
      {
        Id = "restart_explorer",
        Title = "Restart the Windows taskbar and desktop",
        WhatItDoes = "Restarts Windows Explorer, which runs the taskbar, Start menu and desktop. Fixes a frozen taskbar or Start menu. Open File Explorer windows will close; other programs are not affected.",
        Run = RestartExplorer
      });
      list.Add(new FixAction
      {
        Id = "clear_temp_files",
        Title = "Delete temporary files",
        WhatItDoes = "Deletes temporary files more than a day old from the Windows and user temp folders. Frees disk space. Files in use are skipped.",
        Run = ClearTempFiles
      });
      All = list;
    }
  }
}
