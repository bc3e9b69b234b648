/*
 * Collects the programs that start with Windows from the Run keys (user, machine, and on 64-bit
 * systems the 32-bit machine view) and from the user and common startup folders. Each Item's
 * on/off state comes from the matching StartupApproved value under Explorer, not from the entry
 * itself. SetEnabled writes only that value, so entries and shortcut files stay in place. Item ids
 * are "where|name": AddRunKey and AddFolder build them and SetEnabled splits them back into a hive
 * and an approved key. Describe guesses impact and a keep flag from version info, folder size and
 * word lists. RecentBootSeconds separately reads recent startup times from the event log.
 */
using Microsoft.Win32;
using WelvoZo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// The apps and services that start with Windows, with the switch to turn one
    /// off. We turn on exactly what Task Manager does: Windows keeps the on/off
    /// switch under Explorer, in StartupApproved, not in the location.
    /// </summary>
    public static class StartupManager
    {
        public class Item
        {
            /// <summary>
            /// Format "where|name", with where one of HKCU, HKLM, HKLM32, USERFOLDER or
            /// COMMONFOLDER; SetEnabled depends on this format.
            /// </summary>
            public string id;          // where it lives + its name
            public string name;
            public string publisher;
            public string command;
            public bool enabled;
            public string impact;      // High / Medium / Low: what it costs the startup
            public bool keep;          // looks like something the PC needs
        }

        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        // The switch lives under Explorer; it doesn't depend on what the item is.
        private static RegistryView MachineView
        {
            // Both listing and the switch open hives in this view; only the 32-bit Run key is read
            // through Registry32.
            get { return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32; }
        }

        public static List<Item> List()
        {
            var items = new List<Item>();

            AddRunKey(items, RegistryHive.CurrentUser, MachineView, "Run", "HKCU");
            AddRunKey(items, RegistryHive.LocalMachine, MachineView, "Run", "HKLM");
            // On 64-bit Windows, 32-bit programs register in a separate view, and their switches
            // sit under "Run32".
            if (Environment.Is64BitOperatingSystem)
                AddRunKey(items, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32", "HKLM32");

            AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, "USERFOLDER");
            AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, "COMMONFOLDER");

            // Enabled items come first, then High, Medium and Low impact, then alphabetical order
            // by name.
            return items
                .OrderBy(i => i.enabled ? 0 : 1)
                .ThenBy(i => i.impact == "High" ? 0 : i.impact == "Medium" ? 1 : 2)
                .ThenBy(i => i.name)
                .ToList();
        }

        private static void AddRunKey(List<Item> items, RegistryHive hive, RegistryView view, string approvedName, string where)
        {
            using (var machine = RegistryKey.OpenBaseKey(hive, view))
            using (var run = machine.OpenSubKey(Run))
            {
                if (run == null) return;
                // The unnamed default value is skipped because it has no name to key a switch on.
                foreach (var name in run.GetValueNames().Where(n => n.Length > 0))
                {
                    var command = Convert.ToString(run.GetValue(name));
                    // The program path for the file lookup comes from RegistryScanner.ProgramPath
                    // on the raw command.
                    items.Add(Describe(where + "|" + name, name, command, RegistryScanner.ProgramPath(command),
                        IsEnabled(hive, approvedName, name)));
                }
            }
        }

        private static void AddFolder(List<Item> items, string folder, RegistryHive hive, string where)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder))
            {
                var name = Path.GetFileName(file);
                // desktop.ini is the folder's own settings file, not something that starts.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // Resolving the shortcut's target needs COM; its name says what it is.
                items.Add(Describe(where + "|" + name, Path.GetFileNameWithoutExtension(file), file, file,
                    IsEnabled(hive, "StartupFolder", name)));
            }
        }

        private static Item Describe(string id, string name, string command, string program, bool enabled)
        {
            string publisher = null, description = null;
            long size = 0;
            try
            {
                // Shortcuts and missing files skip the version and size lookup, so they stay Low
                // unless a heavy word matches.
                if (program != null && File.Exists(program) && !program.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    var info = FileVersionInfo.GetVersionInfo(program);
                    publisher = info.CompanyName;
                    description = info.FileDescription;
                    var folder = new DirectoryInfo(Path.GetDirectoryName(program));
                    // Size is the total of the files directly in the program's folder; programs
                    // under the Windows folder keep size 0.
                    if (!program.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
                        size = folder.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(f => f.Length);
                }
            }
            catch (Exception) { }
            // Matching is a case-insensitive substring search over name, description, publisher
            // and command together.
            var what = name + " " + description + " " + publisher + " " + command;
            var keep = KeepWords.Any(w => what.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            var heavy = HeavyWords.Any(w => what.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            // Example: no heavy word and a 20 MB folder gives Medium; a heavy word gives High
            // whatever the size.
            var impact = heavy || size > 80 * 1024 * 1024 ? "High" : size > 15 * 1024 * 1024 ? "Medium" : "Low";
            // A heavy match cancels keep. The file description replaces the name unless it is
            // blank or 50 characters or longer.
            return new Item
            {
                id = id,
                name = string.IsNullOrWhiteSpace(description) || description.Length >= 50 ? name : description.Trim(),
                publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
                command = command,
                enabled = enabled,
                impact = impact,
                keep = keep && !heavy
            };
        }

        private static bool IsEnabled(RegistryHive hive, string approvedName, string name)
        {
            using (var machine = RegistryKey.OpenBaseKey(hive, MachineView))
            using (var approved = machine.OpenSubKey(Approved + approvedName))
            {
                // A missing key, missing value or empty value counts as on; otherwise the low bit
                // of the first byte decides, so any even byte is on.
                var value = approved == null ? null : approved.GetValue(name) as byte[];
                // First byte: 02 = on, 03 = off.
                return value == null || value.Length == 0 || (value[0] & 1) == 0;
            }
        }

        /// <summary>Turn a startup item on or off, the way Task Manager does.</summary>
        public static void SetEnabled(string id, bool enabled)
        {
            // The split is at the first '|', so names containing '|' survive intact; an id with no
            // '|' makes Substring throw.
            var split = id.IndexOf('|');
            var where = id.Substring(0, split);
            var name = id.Substring(split + 1);
            var hive = where == "HKCU" || where == "USERFOLDER" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            // Folder ids map to "StartupFolder", HKLM32 to "Run32", and the two Run key ids to
            // "Run"; the hive comes from the prefix above.
            var approvedName = where == "HKLM32" ? "Run32" : where.EndsWith("FOLDER") ? "StartupFolder" : "Run";
            var value = new byte[12];
            value[0] = (byte)(enabled ? 2 : 3);
            // A 12-byte value with 2 or 3 in byte 0; turning off also writes the current time as
            // an 8-byte FILETIME at bytes 4–11.
            if (!enabled) BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(value, 4);
            // CreateSubKey opens the approved key or creates it; writing under LocalMachine needs
            // rights to that key, otherwise the write throws to the caller.
            using (var machine = RegistryKey.OpenBaseKey(hive, MachineView))
            using (var approved = machine.CreateSubKey(Approved + approvedName))
                approved.SetValue(name, value, RegistryValueKind.Binary);
            Program.LogOutput(0, "Startup app " + name + (enabled ? " turned on" : " turned off"));
        }

        // Windows logs how long each startup took; the last few starts, in seconds.
        public static List<double> RecentBootSeconds()
        {
            var result = new List<double>();
            try
            {
                var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                    "Microsoft-Windows-Diagnostics-Performance/Operational",
                    System.Diagnostics.Eventing.Reader.PathType.LogName, "*[System[EventID=100]]") { ReverseDirection = true };
                using (var log = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                {
                    // Events are read newest first, and reading stops after five values.
                    for (var entry = log.ReadEvent(); entry != null && result.Count < 5; entry = log.ReadEvent())
                        using (entry)
                            if (entry.Properties.Count > 5)
                                result.Add(Math.Round(Convert.ToDouble(entry.Properties[5].Value) / 1000.0, 1));
                }
            }
            catch (Exception ex) { Program.LogError("Reading startup times failed: " + ex.Message); }
            return result;
        }

        // Words that mark what a PC needs at startup, and what is heavy to start.
        private static readonly string[] KeepWords = { "SecurityHealth", "Windows Defender", "Defender", "antivirus", "Malwarebytes", "Norton", "McAfee", "Bitdefender", "ESET", "Sophos", "Webroot", "Realtek", "Synaptics", "ELAN", "igfx", "Intel", "NVIDIA", "AMD", "Radeon", "Dolby", "Waves", "Audio", "Touchpad", "Bluetooth", "OneDrive", "Dropbox", "Google Drive", "Backup", "Tailscale", "VPN", "Logitech", "Dell", "HP ", "Lenovo" };
        /// <summary>
        /// A HeavyWords match overrides a KeepWords match. Entries keep their spacing, so "HP "
        /// needs the trailing space to match.
        /// </summary>
        private static readonly string[] HeavyWords = { "Teams", "Spotify", "Steam", "Discord", "Epic Games", "Skype", "Zoom", "Slack", "Adobe", "Creative Cloud", "Origin", "EA Desktop", "Battle.net", "uTorrent", "BitTorrent", "iTunes", "CCleaner", "Opera", "Edge", "Chrome", "Brave" };
    }
}
