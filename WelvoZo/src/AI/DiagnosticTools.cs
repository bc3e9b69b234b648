/*
 * Gathers read-only snapshots of a Windows machine's state and formats each one as labelled plain
 * text. The sources are WMI, the process list, the registry, the event logs, the service manager
 * and the network stack. Every public method starts a StringBuilder and adds bracketed sections
 * through Section, which runs each check and turns any exception into a one-line "Could not check"
 * note, so one failing source does not lose the rest of the report. The methods share no state and
 * can be called alone or in any order. GetTopProcesses blocks for about a second while it samples
 * CPU time, and GetNetworkStatus can block for several seconds on pings and a DNS lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using WelvoZo.Helpers;

namespace WelvoZo.AI
{
    /// <summary>
    /// Read only checks whose output the AI assistant can fetch when the user asks about a specific problem
    /// (things such as why a computer is slow or why the internet is not working). Each check returns plain
    /// text so it can go straight to the model. None of these change anything on the PC.
    /// </summary>
    public static class DiagnosticTools
    {
        // What the machine is and how full it is running.
        public static string GetSystemSummary()
        {
            // Every part of the summary is written into this one builder through Section, so a
            // failing query costs only its own section.
            StringBuilder sb = new StringBuilder();

            Section(sb, "Operating system", () =>
            {
                // Win32_OperatingSystem normally has a single instance, so this loop body runs
                // once. Its memory sizes come back in kilobytes.
                foreach (ManagementObject os in Query("SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    // LastBootUpTime is a WMI datetime string, which ManagementDateTimeConverter
                    // turns into a DateTime before it is subtracted from now.
                    DateTime boot = ManagementDateTimeConverter.ToDateTime(Convert.ToString(os["LastBootUpTime"]));
                    TimeSpan up = DateTime.Now - boot;
                    // Kilobytes divided by 1024 twice give gigabytes, so 16,777,216 KB becomes
                    // 16.0 GB.
                    double totalGb = Convert.ToDouble(os["TotalVisibleMemorySize"]) / 1024.0 / 1024.0;
                    double freeGb = Convert.ToDouble(os["FreePhysicalMemory"]) / 1024.0 / 1024.0;
                    sb.AppendLine(string.Format("{0} {1}, version {2} (build {3})", os["Caption"], os["OSArchitecture"], os["Version"], os["BuildNumber"]));
                    // The day count is TotalDays truncated, and Hours is the leftover hours, so an
                    // uptime of 2.6 days shows as "2 days 14 hours".
                    sb.AppendLine(string.Format("Uptime: {0} days {1} hours (last restart {2:g})", (int)up.TotalDays, up.Hours, boot));
                    // The in-use percentage comes from the free share. For example, 16 GB total
                    // with 4 GB free gives 100 - 25 = 75%.
                    sb.AppendLine(string.Format("Memory: {0:F1} GB total, {1:F1} GB free ({2:F0}% in use)", totalGb, freeGb, 100 - (freeGb / totalGb) * 100));
                }
            });

            Section(sb, "Computer", () =>
            {
                foreach (ManagementObject cs in Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    sb.AppendLine(string.Format("{0} {1}", cs["Manufacturer"], cs["Model"]));
                }
                // LoadPercentage is WMI's own current reading for each processor object, not the
                // one-second sample that GetTopProcesses takes.
                foreach (ManagementObject cpu in Query("SELECT Name, NumberOfCores, LoadPercentage FROM Win32_Processor"))
                {
                    sb.AppendLine(string.Format("CPU: {0}, {1} cores, current load {2}%", Convert.ToString(cpu["Name"]).Trim(), cpu["NumberOfCores"], cpu["LoadPercentage"]));
                }
            });

            Section(sb, "Drives", () =>
            {
                // Only fixed drives that report ready are listed, so removable, optical and
                // network drives are skipped. DriveInfo sizes are in bytes, hence three divisions
                // by 1024.
                foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    double totalGb = d.TotalSize / 1024.0 / 1024.0 / 1024.0;
                    double freeGb = d.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                    // The free figure is AvailableFreeSpace, the space available to the current
                    // user, which can be lower than the drive's total free space when quotas
                    // apply.
                    sb.AppendLine(string.Format("{0} {1:F0} GB total, {2:F1} GB free ({3:F0}% free)", d.Name, totalGb, freeGb, freeGb / totalGb * 100));
                }
            });

            return sb.ToString();
        }

        // What is running right now, and how much CPU and memory it is using.
        public static string GetTopProcesses()
        {
            // CPU is sampled twice, a second apart, to work out what it is being used right now.
            Dictionary<int, TimeSpan> before = new Dictionary<int, TimeSpan>();
            // The first pass records cumulative CPU time per process id. Processes whose times
            // can't be read are dropped by the empty catch and will show 0% CPU in the second
            // pass.
            foreach (Process p in Process.GetProcesses())
            {
                try { before[p.Id] = p.TotalProcessorTime; } catch { }
                // Each Process object is disposed right after its one reading, so only the
                // TimeSpan survives into the dictionary.
                p.Dispose();
            }
            // This one-second pause is the sampling window the CPU formula below assumes. Changing
            // its length also means changing the divisor of 10.
            System.Threading.Thread.Sleep(1000);

            List<Tuple<string, double, long>> byProcess = new List<Tuple<string, double, long>>();
            // In this second pass, a process started during the pause has no earlier sample and
            // gets 0% CPU. A process that ended during the pause is simply absent.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    double cpuPercent = 0;
                    TimeSpan previous;
                    if (before.TryGetValue(p.Id, out previous))
                    {
                        // This is the CPU time used during the window. For example, 800 ms on an
                        // 8-core machine gives 800 / 10 / 8 = 10%.
                        double ms = (p.TotalProcessorTime - previous).TotalMilliseconds;
                        // 1000 ms elapsed; each ms of CPU time is 1% of all the cores.
                        cpuPercent = ms / 10.0 / Environment.ProcessorCount;
                    }
                    // The working set is converted from bytes to whole megabytes by integer
                    // division, so anything under 1 MB shows as 0. A process whose name or memory
                    // read throws is left out entirely.
                    byProcess.Add(new Tuple<string, double, long>(p.ProcessName, cpuPercent, p.WorkingSet64 / 1048576));
                }
                catch { }
                finally { p.Dispose(); }
            }

            // The same program often appears as several processes (Chrome is one process per tab).
            List<Tuple<string, int, double, long>> byProgram = byProcess
                .GroupBy(r => r.Item1, StringComparer.OrdinalIgnoreCase)
                .Select(g => new Tuple<string, int, double, long>(g.Key, g.Count(), g.Sum(r => r.Item2), g.Sum(r => r.Item3)))
                .ToList();

            // Two top-ten lists, one by CPU and one by memory, are taken from the same grouped
            // data, so a program can appear in both. Each group's CPU is the sum over its
            // processes, still on the scale where 100% means every core busy for the whole second.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Top programs by CPU (last 1 second):");
            foreach (var g in byProgram.OrderByDescending(g => g.Item3).Take(10))
                sb.AppendLine(string.Format("  {0} ({1} process{2}): {3:F0}% CPU, {4} MB", g.Item1, g.Item2, g.Item2 == 1 ? "" : "es", g.Item3, g.Item4));
            sb.AppendLine("Top programs by memory:");
            foreach (var g in byProgram.OrderByDescending(g => g.Item4).Take(10))
                sb.AppendLine(string.Format("  {0} ({1} process{2}): {3} MB, {4:F0}% CPU", g.Item1, g.Item2, g.Item2 == 1 ? "" : "es", g.Item4, g.Item3));
            return sb.ToString();
        }

        // What programs start automatically, and so slow the computer down when it begins.
        public static string GetStartupPrograms()
        {
            StringBuilder sb = new StringBuilder();

            // Each entry is a hive, a subkey path and a label. The third path is where entries for
            // 32-bit programs are kept on 64-bit Windows.
            var runKeys = new[]
            {
                Tuple.Create(Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Current user"),
                Tuple.Create(Microsoft.Win32.Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "All users"),
                Tuple.Create(Microsoft.Win32.Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "All users (32-bit)")
            };
            foreach (var key in runKeys)
            {
                // Each loop iteration gets its own key variable, so each section's lambda reads
                // its own Run key.
                Section(sb, "Startup registry entries - " + key.Item3, () =>
                {
                    using (Microsoft.Win32.RegistryKey k = key.Item1.OpenSubKey(key.Item2))
                    {
                        // A Run key that does not exist leaves its section with just the header,
                        // not an error line.
                        if (k == null) return;
                        foreach (string name in k.GetValueNames())
                        {
                            // Each value is printed as stored, normally the command that runs at
                            // sign-in.
                            sb.AppendLine(string.Format("  {0}: {1}", name, k.GetValue(name)));
                        }
                    }
                });
            }

            // Startup is the current user's folder and CommonStartup is the one shared by all
            // users. The enum name itself becomes the section label.
            Environment.SpecialFolder[] folders = new Environment.SpecialFolder[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup };
            foreach (Environment.SpecialFolder folder in folders)
            {
                Section(sb, string.Format("Startup folder - {0}", folder), () =>
                {
                    string path = Environment.GetFolderPath(folder);
                    if (!Directory.Exists(path)) return;
                    // desktop.ini is a folder settings file that Explorer keeps here, not
                    // something that launches, so it is left out.
                    foreach (string f in Directory.GetFiles(path).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    {
                        sb.AppendLine("  " + Path.GetFileName(f));
                    }
                });
            }

            return sb.ToString();
        }

        // Recent errors, which is often where the answer to "what went wrong?" is.
        public static string GetRecentErrors(int hours)
        {
            // Hours are clamped to the range 1 to 168 (one week), so 0 or a negative value becomes
            // 1 and 500 becomes 168.
            hours = Math.Max(1, Math.Min(hours, 24 * 7));
            // timediff() in the query filter is in milliseconds.
            long ms = (long)hours * 3600 * 1000;
            StringBuilder sb = new StringBuilder();

            // Unexpected restarts show up first.
            Section(sb, string.Format("Crashes in the last {0} days", Math.Max(1, (hours + 23) / 24)), () =>
            {
                // The hour window is turned into whole days, rounding up: 1 to 24 hours gives 1
                // day, 25 gives 2 and 168 gives 7. So the crash list can reach back further than
                // the event log sections do.
                var crashes = CrashHistory.LastDays(Math.Max(1, (hours + 23) / 24));
                if (crashes.Count == 0)
                {
                    sb.AppendLine("  None.");
                }
                else
                {
                    // At most 20 crashes are printed. The blue-screen line adds the
                    // CrashHistory.Meaning text in brackets only when it returns a string, and
                    // leaves it off for null.
                    foreach (CrashHistory.Crash c in crashes.Take(20))
                    {
                        sb.AppendLine(c.BlueScreen
                            ? string.Format("  {0:g}: blue screen, stop code {1}{2}", c.When, c.StopCode,
                                CrashHistory.Meaning(c.StopCode) is string m ? " (usually " + m + ")" : "")
                            : string.Format("  {0:g}: sudden shut-off with no blue screen (power cut, a freeze, or the power button held down)", c.When));
                    }
                    // Dump file names are looked up only when at least one crash was found, over
                    // the same rounded-up number of days.
                    var dumps = CrashHistory.MiniDumps(Math.Max(1, (hours + 23) / 24));
                    if (dumps.Count > 0)
                        sb.AppendLine(@"  Crash dump files in C:\Windows\Minidump (a technician can open them to name the exact driver): " + string.Join(", ", dumps));
                }
            });

            // The same query runs separately against the System log and the Application log, each
            // in its own section, so one log failing does not hide the other.
            foreach (string log in new[] { "System", "Application" })
            {
                Section(sb, string.Format("{0} log - errors and critical events in the last {1} hours", log, hours), () =>
                {
                    // In this XPath filter, Level 1 is Critical and Level 2 is Error, and timediff
                    // measures age from now in milliseconds. A 24-hour window gives 86,400,000.
                    string query = string.Format("*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= {0}]]]", ms);
                    // ReverseDirection makes the reader return the newest events first. Both the
                    // 300-event cap and the choice of "latest" below depend on that order.
                    EventLogQuery q = new EventLogQuery(log, PathType.LogName, query) { ReverseDirection = true };

                    // The same error repeated hundreds of times is useless as 300 lines of output, so it is
                    // grouped by source and event id first, most frequent first.
                    var found = new List<Tuple<string, int, DateTime?, string>>();
                    using (EventLogReader reader = new EventLogReader(q))
                    {
                        EventRecord rec;
                        // Reading stops after 300 events, so on a noisy log the counts cover only
                        // the newest 300 and older errors in the window are not seen.
                        while (found.Count < 300 && (rec = reader.ReadEvent()) != null)
                        {
                            using (rec)
                            {
                                string message;
                                // A message that can't be formatted is stored as null and later
                                // prints as "(no description)" through Truncate.
                                try { message = rec.FormatDescription(); }
                                catch { message = null; }
                                found.Add(new Tuple<string, int, DateTime?, string>(rec.ProviderName, rec.Id, rec.TimeCreated, message));
                            }
                        }
                    }

                    if (found.Count == 0)
                    {
                        sb.AppendLine("  None.");
                        return;
                    }
                    // Tuple keys compare by value, so events with the same provider and event id
                    // fall into one group. Only the 15 most frequent groups are kept.
                    var groups = found.GroupBy(e => new Tuple<string, int>(e.Item1, e.Item2))
                        .OrderByDescending(g => g.Count()).Take(15);
                    foreach (var g in groups)
                    {
                        // GroupBy keeps the reader's newest-first order, so the first element of
                        // each group is its most recent occurrence.
                        var latest = g.First();
                        sb.AppendLine(string.Format("  {0} (event {1}) x{2}, latest {3:g}: {4}",
                            g.Key.Item1, g.Key.Item2, g.Count(), latest.Item3, Truncate(latest.Item4, 300)));
                    }
                });
            }

            return sb.ToString();
        }

        // Whether the network is up and working, and where it is failing if it is not.
        public static string GetNetworkStatus()
        {
            StringBuilder sb = new StringBuilder();

            Section(sb, "Network adapters that are connected", () =>
            {
                // Only adapters that are up and not loopback are listed. The addresses shown are
                // IPv4 only, while the gateway and DNS lists include every address family.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    IPInterfaceProperties props = nic.GetIPProperties();
                    string ips = string.Join(", ", props.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString()));
                    string gateways = string.Join(", ", props.GatewayAddresses.Select(g => g.Address.ToString()));
                    string dns = string.Join(", ", props.DnsAddresses.Select(d => d.ToString()));
                    // Speed is reported in bits per second, so dividing by 1,000,000 gives Mbps; a
                    // gigabit link shows 1000.
                    sb.AppendLine(string.Format("  {0} ({1}), {2}, {3} Mbps", nic.Name, nic.Description, nic.NetworkInterfaceType, nic.Speed / 1000000));
                    sb.AppendLine("    IP: " + ips + "  Gateway: " + gateways + "  DNS: " + dns);
                }
            });

            Section(sb, "Connectivity tests", () =>
            {
                // The router to ping is the first IPv4 gateway found on any adapter that is up, in
                // the order the system lists the adapters. If there is none, the router ping is
                // replaced by a note.
                string gateway = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();

                if (gateway != null) sb.AppendLine("  Ping router (" + gateway + "): " + PingHost(gateway));
                else sb.AppendLine("  No router (default gateway) found.");
                string internet;
                // The internet ping target comes from the PingHost setting read through
                // RegistryHelper. The built-in address is used when GetString returns null.
                using (RegistryHelper settings = new RegistryHelper())
                    internet = settings.GetString("PingHost") ?? "1.1.1.1";
                // Pinging an address and then resolving a name tells "no route out" apart from
                // "name lookup broken": a good ping with a failed lookup points at DNS.
                sb.AppendLine("  Ping internet (" + internet + "): " + PingHost(internet));
                try
                {
                    // The time covers the whole GetHostAddresses call, and a failure is reported
                    // in the same line format rather than as a section error.
                    Stopwatch sw = Stopwatch.StartNew();
                    IPAddress[] addrs = Dns.GetHostAddresses("www.microsoft.com");
                    sb.AppendLine(string.Format("  DNS lookup www.microsoft.com: OK ({0} ms, {1} addresses)", sw.ElapsedMilliseconds, addrs.Length));
                }
                catch (Exception ex)
                {
                    sb.AppendLine("  DNS lookup www.microsoft.com: FAILED (" + ex.Message + ")");
                }
            });

            return sb.ToString();
        }

        // Whether the drives themselves are healthy - a hard drive that is dying is often the whole of a
        // slowness problem, and nothing else shows it.
        public static string GetDiskHealth()
        {
            StringBuilder sb = new StringBuilder();

            Section(sb, "Physical disks (Windows Storage health)", () =>
            {
                // MSFT_PhysicalDisk is the health summary Windows keeps for every disk.
                ManagementScope scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                // This WMI namespace is not the default one that the Query helper searches, so a
                // searcher with its own scope is built here.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT FriendlyName, MediaType, HealthStatus, OperationalStatus, Size FROM MSFT_PhysicalDisk")))
                {
                    foreach (ManagementObject d in searcher.Get())
                    {
                        // MediaType and HealthStatus are numeric codes that the helpers below turn
                        // into words. Size is in bytes, so three divisions by 1024 give gigabytes.
                        string media = MediaTypeName(Convert.ToInt32(d["MediaType"]));
                        string health = HealthName(Convert.ToInt32(d["HealthStatus"]));
                        double sizeGb = Convert.ToDouble(d["Size"]) / 1024 / 1024 / 1024;
                        sb.AppendLine(string.Format("  {0}: {1}, {2:F0} GB, health {3}", d["FriendlyName"], media, sizeGb, health));
                    }
                }
            });

            Section(sb, "SMART failure prediction", () =>
            {
                // root\wmi is where the drive's own self test results live; a drive can have a clean
                // Health status above and still be flagging a failure here.
                ManagementScope scope = new ManagementScope(@"\\.\root\wmi");
                // This query goes to a second namespace, again through its own scoped searcher.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus")))
                {
                    // The results are copied into a list first so that an empty result can be
                    // reported in words instead of leaving the section blank.
                    List<ManagementObject> drives = searcher.Get().Cast<ManagementObject>().ToList();
                    if (drives.Count == 0) sb.AppendLine("  Not reported by this PC's drives.");
                    foreach (ManagementObject d in drives)
                    {
                        sb.AppendLine(string.Format("  {0}: {1}", d["InstanceName"],
                            (bool)d["PredictFailure"] ? "FAILURE PREDICTED - back up now" : "no failure predicted"));
                    }
                }
            });

            return sb.ToString();
        }

        // Printers, the print service and the queue - the most common cause of a "printer is offline" call is
        // the spooler or one stuck job, and it is invisible from the printer itself.
        public static string GetPrinters()
        {
            StringBuilder sb = new StringBuilder();

            Section(sb, "Print Spooler service", () =>
            {
                // "Spooler" is the service name of the Print Spooler. If reading its Status
                // throws, for example because the service is missing, Section prints the error
                // instead.
                using (System.ServiceProcess.ServiceController svc = new System.ServiceProcess.ServiceController("Spooler"))
                {
                    sb.AppendLine(string.Format("  {0}", svc.Status));
                }
            });

            Section(sb, "Printers", () =>
            {
                // Each printer line joins the name, a default marker, the decoded PrinterStatus,
                // the work-offline flag and the raw DetectedErrorState value.
                foreach (ManagementObject p in Query("SELECT Name, Default, WorkOffline, PrinterStatus, DetectedErrorState FROM Win32_Printer"))
                {
                    sb.AppendLine(string.Format("  {0}{1}: ", p["Name"], (bool)p["Default"] ? " (default)" : "")
                        + PrinterStatusName(Convert.ToInt32(p["PrinterStatus"]))
                        + ((bool)p["WorkOffline"] ? ", set to work offline" : "")
                        + string.Format(", error state {0}", p["DetectedErrorState"]));
                }
            });

            Section(sb, "Print jobs waiting", () =>
            {
                // The jobs are materialised into a list so the empty case can print "None." before
                // the loop.
                List<ManagementObject> jobs = Query("SELECT Name, JobStatus, Status FROM Win32_PrintJob").Cast<ManagementObject>().ToList();
                if (jobs.Count == 0) sb.AppendLine("  None.");
                foreach (ManagementObject j in jobs)
                {
                    sb.AppendLine(string.Format("  {0}: {1} {2}", j["Name"], j["Status"], j["JobStatus"]));
                }
            });

            return sb.ToString();
        }

        // Which services are running and which are not. With a name filter this is a lookup for one; without
        // one it lists the ones that are stopped but set to start on their own, which is what actually matters.
        public static string GetServices(string nameFilter)
        {
            StringBuilder sb = new StringBuilder();
            // Every service is fetched once. Both branches filter this same array, and all of its
            // entries are disposed at the end.
            ServiceController[] all = ServiceController.GetServices();

            if (!string.IsNullOrWhiteSpace(nameFilter))
            {
                // A case-insensitive substring match on either the short service name or the
                // display name counts. Results are capped at 25, so a broad filter stays short.
                List<ServiceController> matches = all.Where(s => s.ServiceName.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0
                    || s.DisplayName.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0).Take(25).ToList();
                sb.AppendLine("Services matching \"" + nameFilter + "\":");
                if (matches.Count == 0) sb.AppendLine("  None found.");
                foreach (ServiceController s in matches)
                    sb.AppendLine(string.Format("  {0} ({1}): {2}, start type {3}", s.DisplayName, s.ServiceName, s.Status, s.StartType));
            }
            else
            {
                sb.AppendLine("Services set to start automatically that are NOT running:");
                // Anything other than Running counts here, so stopped, paused and start-pending
                // services are all listed.
                List<ServiceController> stopped = all.Where(s => s.StartType == ServiceStartMode.Automatic && s.Status != ServiceControllerStatus.Running).ToList();
                if (stopped.Count == 0) sb.AppendLine("  None.");
                foreach (ServiceController s in stopped)
                    sb.AppendLine(string.Format("  {0} ({1}): {2}", s.DisplayName, s.ServiceName, s.Status));
            }
            foreach (ServiceController s in all) s.Dispose();
            return sb.ToString();
        }

        // ---------------------------------------------------------------- plumbing

        private static ManagementObjectCollection Query(string wql)
        {
            // This runs a query against the default WMI namespace and hands the resulting
            // collection to the caller, who enumerates it.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
            {
                return searcher.Get();
            }
        }

        /// <summary>
        /// The header is written before the body runs, so any lines the body added before throwing
        /// stay in place, followed by the error line.
        /// </summary>
        private static void Section(StringBuilder sb, string title, Action body)
        {
            sb.AppendLine("[" + title + "]");
            try
            {
                body();
            }
            catch (Exception ex)
            {
                sb.AppendLine("  Could not check: " + ex.Message);
            }
        }

        private static string PingHost(string host)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    List<long> times = new List<long>();
                    int lost = 0;
                    // Four echo requests are sent, each waiting up to 2000 ms, so an unreachable
                    // host can hold the caller for about 8 seconds.
                    for (int i = 0; i < 4; i++)
                    {
                        PingReply r = ping.Send(host, 2000);
                        // The average covers only replies that came back. For example, replies of
                        // 10, 20 and 15 ms with one loss give "average 15 ms, 1 of 4 lost".
                        if (r.Status == IPStatus.Success) times.Add(r.RoundtripTime);
                        else lost++;
                    }
                    return times.Count == 0
                        ? "no reply (4 of 4 lost)"
                        : string.Format("average {0:F0} ms, {1} of 4 lost", times.Average(), lost);
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a "failed (...)" result instead of reaching Section, so the
                // other tests in the same section still run.
                return "failed (" + ex.Message + ")";
            }
        }

        private static string Truncate(string text, int max)
        {
            // A null or empty event message gets this placeholder.
            if (string.IsNullOrEmpty(text)) return "(no description)";
            // Line breaks become spaces so that each event stays on one output line.
            text = text.Replace("\r", " ").Replace("\n", " ");
            // A message longer than max keeps its first max characters plus "...", so a
            // 500-character message with max 300 keeps 300 characters.
            return text.Length <= max ? text : text.Substring(0, max) + "...";
        }

        // Storage health values, from the enum Windows documents for MSFT_PhysicalDisk.
        private static string MediaTypeName(int mediaType)
        {
            // Any code other than the three listed gives "unknown type".
            switch (mediaType)
            {
                case 3: return "HDD";
                case 4: return "SSD";
                case 5: return "SCM";
                default: return "unknown type";
            }
        }

        private static string HealthName(int health)
        {
            // Any code other than 0, 1 and 2 gives "unknown".
            switch (health)
            {
                case 0: return "Healthy";
                case 1: return "WARNING";
                case 2: return "UNHEALTHY";
                default: return "unknown";
            }
        }

        // PrinterStatus, from Win32_Printer.
        private static string PrinterStatusName(int status)
        {
            // Codes from 1 to 7 get a word. Any other value is shown as its raw number.
            switch (status)
            {
                case 1: return "other";
                case 2: return "unknown";
                case 3: return "idle";
                case 4: return "printing";
                case 5: return "warming up";
                case 6: return "stopped printing";
                case 7: return "offline";
                default: return "status " + status;
            }
        }
    }
}
