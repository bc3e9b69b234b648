/*
 * Gathers a hardware and Windows inventory for one PC into titled sections of label/value rows,
 * plus an age estimate, and renders it as plain text or a two-line CSV. Collect runs each reader
 * through Try, so one failed WMI query, registry read or network call is logged and only that
 * reader's output is lost. Readers share state through fields: ReadSystem stores the firmware
 * date, ReadWindows the install date and ReadProcessor the cleaned processor name, and ReadAge,
 * run last, draws on all three. Sections keeps the order in which the readers ran, and both
 * exports walk it in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// Identifies what the PC is (maker, model, processor, memory, drives, Windows) and how old
    /// it is. Every part is read on its own and skipped if it fails on a particular machine,
    /// so one missing list never blanks the whole page.
    /// </summary>
    public class AssetInfo
    {
        /// <summary>
        /// Maker has " Inc." and " Corporation" removed, and Serial is blanked when it looks like a
        /// placeholder, so the WarrantyUrl checks see the tidied values.
        /// </summary>
        public string Maker = "", Model = "", Serial = "";
        public bool IsLaptop;

        /// <summary>How old the PC is, e.g. "3½ years old".</summary>
        public string Age = "";
        /// <summary>How the age was worked out.</summary>
        public string AgeNote = "";

        /// <summary>
        /// Only ReadAge reads these two dates; ReadSystem and ReadWindows must run first or the
        /// install-date fallback finds both null.
        /// </summary>
        private DateTime? firmwareDate, windowsInstalled;

        public string Windows = "";

        /// <summary>Ordered groups for display and export: title, then label/value pairs.</summary>
        public List<Section> Sections = new List<Section>();

        /// <summary>
        /// Set when the object is built, so it records the start of collection rather than its end.
        /// </summary>
        public DateTime Collected = DateTime.Now;

        /// <summary>The processor with its brand cleaned out, for example "Intel Core i5-13500T".</summary>
        private string processorName = "";

        /// <summary>
        /// One display group; title doubles as the CSV label prefix, and ToCsv treats the titles
        /// "Computer" and "Network" specially.
        /// </summary>
        public class Section
        {
            public string title, icon;
            /// <summary>
            /// Each row is a two-element array of label and value; both exporters index it as [0]
            /// and [1].
            /// </summary>
            public List<string[]> rows = new List<string[]>();
            /// <summary>
            /// Null, empty or whitespace values add no row, which lets readers pass optional values
            /// without a check, as ReadWindows does with a null install date.
            /// </summary>
            public void Add(string label, string value) { if (!string.IsNullOrWhiteSpace(value)) rows.Add(new[] { label, value.Trim() }); }
        }

        /// <summary>
        /// Order matters: ReadAge needs the fields filled by ReadSystem, ReadProcessor and
        /// ReadWindows. A reader that throws keeps any fields it set before the throw, but its
        /// section is never added, because each reader calls Sections.Add only at its end.
        /// </summary>
        public static AssetInfo Collect()
        {
            AssetInfo a = new AssetInfo();
            a.Try(a.ReadSystem);
            a.Try(a.ReadProcessor);
            a.Try(a.ReadMemory);
            a.Try(a.ReadDrives);
            a.Try(a.ReadGraphics);
            a.Try(a.ReadWindows);
            a.Try(a.ReadNetwork);
            a.Try(a.ReadBattery);
            a.Try(a.ReadAge);   // last: it draws on what the earlier reads found
            return a;
        }

        private void Try(Action read)
        {
            // The log entry names the failing reader through the delegate's method name, for
            // example "ReadBattery".
            try { read(); }
            catch (Exception e) { Program.LogError("Computer info " + read.Method.Name + ": " + e.Message); }
        }

        private static IEnumerable<ManagementObject> Query(string query, string scope = @"root\cimv2")
        {
            // ToList copies the results before the searcher and collection are disposed, so
            // callers can enumerate them afterwards; First() on an empty result throws, and Try
            // catches that.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection found = s.Get())
                return found.Cast<ManagementObject>().ToList();
        }

        private static string Text(ManagementObject o, string property) =>
            Convert.ToString(o[property])?.Trim() ?? "";

        /// <summary>
        /// Uses decimal units to match drive labels: 512110190592 bytes gives "512 GB", while 2e12
        /// gives "2 TB". Memory uses binary gigabytes instead.
        /// </summary>
        private static string Size(double bytes) =>
            bytes >= 1e12 ? (bytes / 1e12).ToString("0.#") + " TB" : (bytes / 1e9).ToString("0") + " GB";

        // ------------------------------------------------------------------

        private void ReadSystem()
        {
            // Only the first Win32_ComputerSystem instance is read; PCSystemType 2 is the only
            // value treated as a laptop.
            ManagementObject cs = Query("SELECT Manufacturer, Model, SystemFamily, PCSystemType, Domain, PartOfDomain FROM Win32_ComputerSystem").First();
            Maker = Text(cs, "Manufacturer").Replace(" Inc.", "").Replace(" Corporation", "");
            Model = Text(cs, "Model");
            IsLaptop = Convert.ToInt32(cs["PCSystemType"]) == 2;

            ManagementObject bios = Query("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").First();
            Serial = Text(bios, "SerialNumber");
            // The serial is cleared when it is empty, contains "filled" in any case, or is made
            // only of '0' characters, so no warranty link is built from it.
            if (Serial.Length == 0 || Serial.IndexOf("filled", StringComparison.OrdinalIgnoreCase) >= 0
                || Serial.All(c => c == '0')) Serial = "";

            string released = Text(bios, "ReleaseDate");
            // ReleaseDate arrives as a WMI (DMTF) datetime string, and ManagementDateTimeConverter
            // parses it. Shorter strings are skipped and leave firmwareDate null.
            if (released.Length >= 8)
                firmwareDate = ManagementDateTimeConverter.ToDateTime(released);

            Section s = new Section { title = "Computer", icon = "pc" };
            s.Add("Maker", Maker);
            s.Add("Model", Model);
            s.Add("Serial number", Serial);
            s.Add("Type", IsLaptop ? "Laptop" : "Desktop");
            s.Add("Firmware", Text(bios, "SMBIOSBIOSVersion") + (firmwareDate == null ? "" : " (" + firmwareDate.Value.ToString("MMM yyyy") + ")"));
            Sections.Add(s);
        }

        private void ReadProcessor()
        {
            // Only the first processor is reported. MaxClockSpeed is in MHz, so 3700 shows as "3.7
            // GHz".
            ManagementObject p = Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor").First();
            Section s = new Section { title = "Processor", icon = "cpu" };
            processorName = CleanProcessorName(Text(p, "Name"));
            s.Add("Processor", processorName);
            s.Add("Cores", p["NumberOfCores"] + " cores, " + p["NumberOfLogicalProcessors"] + " threads");
            s.Add("Speed", (Convert.ToDouble(p["MaxClockSpeed"]) / 1000).ToString("0.0") + " GHz");
            Sections.Add(s);
        }

        private void ReadMemory()
        {
            // Capacities are summed in bytes and divided by 2^30, so two modules of 8589934592
            // bytes show as "16 GB".
            List<ManagementObject> sticks = Query("SELECT Capacity, ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory").ToList();
            double total = sticks.Sum(s => Convert.ToDouble(s["Capacity"]));
            // Slot counts are summed over all memory arrays; if the sum is 0, the "of N slots
            // used" part is left off.
            int slots = Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(a => Convert.ToInt32(a["MemoryDevices"]));
            // ConfiguredClockSpeed is preferred and Speed is used when it is null; DefaultIfEmpty
            // keeps Max from throwing when no modules are returned.
            int speed = sticks.Select(s => Convert.ToInt32(s["ConfiguredClockSpeed"] ?? s["Speed"] ?? 0)).DefaultIfEmpty(0).Max();

            Section s2 = new Section { title = "Memory", icon = "memory" };
            s2.Add("Installed", (total / 1073741824.0).ToString("0") + " GB");
            s2.Add("Modules", sticks.Count + (slots > 0 ? " of " + slots + " slots used" : ""));
            if (speed > 0) s2.Add("Speed", speed + " MT/s");
            Sections.Add(s2);
        }

        private void ReadDrives()
        {
            Section s = new Section { title = "Storage", icon = "drive" };

            // Disk health and type where Windows storage management will say; the fixed
            // drive letters below are listed as well.
            IEnumerable<ManagementObject> disks = new ManagementObject[0];
            // This query has its own try so that a missing storage namespace still lets the
            // drive-letter rows below be added.
            try { disks = Query("SELECT FriendlyName, MediaType, Size, HealthStatus, BusType FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage"); }
            catch (Exception e) { Program.LogError("Computer info ReadDrives: " + e.Message); }
            foreach (ManagementObject d in disks)
            {
                int type = Convert.ToInt32(d["MediaType"]);
                int bus = Convert.ToInt32(d["BusType"]);
                int health = Convert.ToInt32(d["HealthStatus"]);
                if (bus == 7) continue;        // skip USB sticks
                // A bus code of 17 wins over the media type; otherwise media type 4 means SSD, 3
                // means hard drive and anything else means "Drive".
                string kind = bus == 17 ? "NVMe SSD" : (type == 4 ? "SSD" : type == 3 ? "Hard drive" : "Drive");
                string state = health == 0 ? "Healthy" : health == 1 ? "Warning" : health == 2 ? "Unhealthy" : "Unknown";
                s.Add("Drive", Size(Convert.ToDouble(d["Size"])) + " " + kind + " · " + state + " (" + Text(d, "FriendlyName") + ")");
            }
            // Only fixed volumes that report ready are listed, each as, for example, "C: drive"
            // with free and total space.
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                s.Add(d.Name.TrimEnd('\\') + " drive", Size(d.AvailableFreeSpace) + " free of " + Size(d.TotalSize));
            Sections.Add(s);
        }

        private void ReadGraphics()
        {
            Section s = new Section { title = "Graphics", icon = "display" };
            // Each adapter adds its own Graphics, Driver and Screen rows with the same labels;
            // ToCsv later numbers the repeats.
            foreach (ManagementObject g in Query("SELECT Name, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController"))
            {
                string name = Text(g, "Name");
                // Adapters whose names contain "Remote" or "Virtual" are skipped.
                if (name.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                s.Add("Graphics", Regex.Replace(name, @"\((R|TM)\)", ""));
                s.Add("Driver", Text(g, "DriverVersion"));
                if (g["CurrentHorizontalResolution"] != null)
                    s.Add("Screen", g["CurrentHorizontalResolution"] + " × " + g["CurrentVerticalResolution"]);
            }
            Sections.Add(s);
        }

        private void ReadWindows()
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same key
            // as a 64-bit one. If the key is missing, k is null and the first GetValue throws into
            // Try.
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                              .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build = Convert.ToInt32(k.GetValue("CurrentBuild", "0"));
                string product = Convert.ToString(k.GetValue("ProductName", "Windows"));
                // Builds of 22000 and above get "Windows 10" in the product name rewritten to
                // "Windows 11".
                if (build >= 22000) product = product.Replace("Windows 10", "Windows 11");
                // DisplayVersion is preferred, with ReleaseId as the fallback; if both are absent,
                // Windows is the product name alone.
                string release = Convert.ToString(k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId") ?? "");
                Windows = product + (release.Length > 0 ? " " + release : "");

                // InstallDate is read as seconds since the Unix epoch in UTC and converted to
                // local time.
                object installed = k.GetValue("InstallDate");
                if (installed != null)
                    windowsInstalled = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddSeconds(Convert.ToInt64(installed)).ToLocalTime();

                Section s = new Section { title = "Windows", icon = "windows" };
                s.Add("Edition", product);
                s.Add("Version", release);
                // Combines the build with UBR, for example "22631" and 4037 give "22631.4037"; UBR
                // defaults to 0 when absent.
                s.Add("Build", build + "." + k.GetValue("UBR", 0));
                s.Add("Installed", windowsInstalled?.ToString("MMMM d, yyyy"));
                s.Add("Architecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
                Sections.Add(s);
            }
        }

        private void ReadNetwork()
        {
            ManagementObject cs = Query("SELECT Domain, PartOfDomain FROM Win32_ComputerSystem").First();
            Section s = new Section { title = "Network", icon = "network" };
            s.Add("Computer name", Environment.MachineName);
            // The row label switches between Domain and Workgroup, while the value is always the
            // Domain property.
            s.Add((bool)cs["PartOfDomain"] ? "Domain" : "Workgroup", Text(cs, "Domain"));
            s.Add("Signed-in user", Environment.UserName);

            // Picks the first interface that is up, is not loopback, and has an IPv4 gateway; if
            // none qualifies, only the name, domain and user rows appear.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                .FirstOrDefault();
            if (nic != null)
            {
                s.Add("Connection", nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" :
                                     nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Ethernet" : nic.Description);
                s.Add("IP address", string.Join(", ", nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString())));
                // The MAC address is written as uppercase hex pairs joined by hyphens, for example
                // "3C-52-82-0A-11-FF".
                s.Add("MAC address", string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))));
            }
            Sections.Add(s);
        }

        private void ReadBattery()
        {
            // Machines that report no battery get no Battery section at all.
            if (!Query("SELECT Name FROM Win32_Battery").Any()) return;
            // Capacities are summed across all batteries from the root\wmi namespace.
            double design = Query("SELECT DesignedCapacity FROM BatteryStaticData", @"root\wmi").Sum(b => Convert.ToDouble(b["DesignedCapacity"]));
            double full = Query("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", @"root\wmi").Sum(b => Convert.ToDouble(b["FullChargedCapacity"]));
            Section s = new Section { title = "Battery", icon = "battery" };
            if (design > 0 && full > 0)
            {
                // Full charge is shown as a share of design capacity, capped at 100: 41000 of
                // 50000 gives 82%. The Wh figures divide both values by 1000, giving "41 Wh of 50
                // Wh", and below 60% a replacement hint is added.
                int pct = (int)Math.Round(Math.Min(100, 100 * full / design));
                s.Add("Health", pct + "% of original capacity" + (pct < 60 ? " · consider replacing" : ""));
                s.Add("Capacity", (full / 1000.0).ToString("0") + " Wh of " + (design / 1000.0).ToString("0") + " Wh");
            }
            Sections.Add(s);
        }

        // ------------------------------------------------------------------
        // How old the PC is: a purchase date from the company portal where there is one,
        // otherwise an estimate from the processor generation or from the install dates.
        // ------------------------------------------------------------------

        private static string CleanProcessorName(string name)
        {
            // Removes (R), (TM) and (C) marks, the word CPU, everything from "@" onward, and
            // "Processor" text, then collapses the spaces: "Core(TM) i5-10210U CPU @ 1.60GHz"
            // becomes "Core i5-10210U".
            name = Regex.Replace(name, @"\((R|TM|C)\)|\bCPU\b|@.*$|\d+-Core Processor|Processor", "", RegexOptions.IgnoreCase);
            return string.Join(" ", name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>The year a processor generation began, read from its name.</summary>
        private static int? ProcessorYear(string name)
        {
            Match m;
            // For "Core Ultra 7 155H", the captured digit is the first of "155"; 1 maps to 2024,
            // and any other digit to 2025.
            if ((m = Regex.Match(name, @"Core\s*(?:TM\s*)?Ultra\s*\d\s*(\d)\d\d", RegexOptions.IgnoreCase)).Success)
                return m.Groups[1].Value == "1" ? 2024 : 2025;              // Intel Core Ultra: series 1 then 2

            if ((m = Regex.Match(name, @"\bi[3579]-(\d{4,5})", RegexOptions.IgnoreCase)).Success)
            {
                string num = m.Groups[1].Value;
                // A five-digit number, or a four-digit one starting 10 to 14, takes two digits as
                // the generation. "13500" gives 13 (2023), "1165" gives 11 (2021) and "8700" gives
                // 8 (2017). Generations of 15 or more return null.
                int gen = num.Length == 5 || (num[0] == '1' && num[1] >= '0' && num[1] <= '4')
                    ? int.Parse(num.Substring(0, 2)) : int.Parse(num.Substring(0, 1));
                int[] years = { 0, 2010, 2011, 2012, 2013, 2015, 2015, 2017, 2017, 2018, 2020, 2021, 2022, 2023, 2024 };
                return gen < years.Length ? (int?)years[gen] : null;
            }
            if ((m = Regex.Match(name, @"Ryzen\s*AI", RegexOptions.IgnoreCase)).Success)
                return 2024;
            // The first digit of the four-digit model number indexes the table: "Ryzen 5 5600X"
            // gives 5, which maps to 2021.
            if ((m = Regex.Match(name, @"Ryzen\s*\d+\s*(?:PRO\s*)?(\d)\d{3}", RegexOptions.IgnoreCase)).Success)
                return new[] { 0, 2017, 2018, 2019, 2020, 2021, 2022, 2023, 2024, 2025 }[int.Parse(m.Groups[1].Value)];
            return null;    // Pentium, Celeron, A-series, or something unrecognised: no figure to give
        }

        private static string Upper(string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        /// <summary>Years, rounded up to the next half year.</summary>
        public static string HalfYears(double years)
        {
            // Rounds up to the next half year: 2.3 becomes ceil(4.6)/2 = 2.5, giving "2½ years
            // old"; exactly 1.0 gives "1 year old".
            if (years < 1) return "under a year old";
            double half = Math.Ceiling(years * 2) / 2;
            int whole = (int)half;
            return whole + (half > whole ? "½" : "") + (half == 1 ? " year old" : " years old");
        }

        private void ReadAge()
        {
            // A purchase date entered in the company portal wins over everything below.
            using (RegistryHelper reg = new RegistryHelper())
            if (DateTime.TryParseExact(reg.GetString("CloudPurchased"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime purchased) && purchased <= DateTime.Now)
            {
                // A purchase date is used only if it parses as yyyy-MM-dd and is not in the
                // future; otherwise the processor and install-date estimates below are tried in
                // turn. The result is capitalised because HalfYears returns lower case.
                Age = Upper(HalfYears((DateTime.Now - purchased).TotalDays / 365.25));
                AgeNote = "Based on the purchase date, " + purchased.ToString("MMMM d, yyyy") + ", entered in your company's PC Autotune portal.";
                return;
            }

            int? year = ProcessorYear(processorName);
            if (year != null)
            {
                // PCs usually go on sale within about a year of their processor starting, so the
                // estimate counts from the year after the processor came out.
                double generous = DateTime.Now.Year + DateTime.Now.DayOfYear / 365.0 - (year.Value + 1);
                Age = generous < 1 ? "1 year old or newer" : HalfYears(generous);
                AgeNote = "Estimated age, based on the processor (" + processorName + "), which came out in " + year +
                          ". PCs usually go on sale within about a year of their processor, but some are sold later or refurbished. " +
                          "For the exact age, use the purchase date on the invoice or the ship date on the maker's warranty page.";
                return;
            }

            // Takes the earlier of the firmware and Windows install dates; if both are null, Age
            // and AgeNote stay empty.
            DateTime? oldest = new[] { firmwareDate, windowsInstalled }.Where(d => d != null).Min();
            if (oldest == null) return;
            double years = (DateTime.Now - oldest.Value).TotalDays / 365.25;
            // Floors to the half year before HalfYears, so this fallback rounds down: 2.7 years
            // becomes 2.5, shown as "2½ years old".
            Age = years < 1 ? "Under a year old" : HalfYears(Math.Floor(years * 2) / 2);
            AgeNote = "Estimated age, based on the oldest firmware or Windows installation date (" + oldest.Value.ToString("MMMM yyyy") +
                      "). Those dates change with updates and reinstalls, so the PC may be older. " +
                      "For the exact age, use the purchase date on the invoice or the ship date on the maker's warranty page.";
        }

        /// <summary>The maker's own warranty page for the service tag, where there is one.</summary>
        public string WarrantyUrl
        {
            get
            {
                // Makers are matched by lower-case substring. One maker gets a page built from the
                // URL-escaped serial and only when a serial exists; two others get a general
                // lookup page, and any other maker gets null.
                string m = Maker.ToLowerInvariant();
                if (m.Contains("dell") && Serial.Length > 0)
                    return "https://www.dell.com/support/home/en-us/product-support/servicetag/" + Uri.EscapeDataString(Serial) + "/overview";
                if (m.Contains("hp") || m.Contains("hewlett")) return "https://support.hp.com/us-en/check-warranty";
                if (m.Contains("lenovo")) return "https://pcsupport.lenovo.com/us/en/warranty-lookup";
                return null;
            }
        }

        // ------------------------------------------------------------------

        public string ToText()
        {
            // Lays out maker and model, the age when known, each section under an upper-case title
            // with "label: value" lines, and a footer with the collection time.
            StringBuilder t = new StringBuilder();
            t.AppendLine(Maker + " " + Model);
            if (Age.Length > 0) t.AppendLine(Age);
            foreach (Section s in Sections)
            {
                t.AppendLine();
                t.AppendLine(s.title.ToUpperInvariant());
                foreach (string[] r in s.rows) t.AppendLine(r[0] + ": " + r[1]);
            }
            t.AppendLine();
            t.AppendLine("Collected by PC Autotune on " + Collected.ToString("MMMM d, yyyy 'at' h:mm tt"));
            return t.ToString();
        }

        /// <summary>Two lines: the labels as column headings, then the values.</summary>
        public string ToCsv()
        {
            // Each row becomes one CSV column, with the label in the header line and the value in
            // the second line. The collection time uses invariant culture so the text is the same
            // on every locale.
            List<string[]> rows = new List<string[]>
            {
                new[] { "Collected", Collected.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) },
                new[] { "Estimated age", Age }
            };
            foreach (Section s in Sections)
            {
                Dictionary<string, int> seen = new Dictionary<string, int>();
                foreach (string[] r in s.rows)
                {
                    // Labels are prefixed with the section title unless the section is Computer or
                    // Network or the label already contains the title: "Installed" becomes "Memory
                    // installed", while "Processor" stays as it is.
                    string label = s.title == "Computer" || s.title == "Network" || r[0].IndexOf(s.title, StringComparison.OrdinalIgnoreCase) >= 0
                        ? r[0] : s.title + " " + r[0].ToLowerInvariant();
                    // Repeats are counted within each section only; the first keeps its plain
                    // label and later ones get a number, such as "Storage drive" then "Storage
                    // drive 2".
                    seen[label] = seen.TryGetValue(label, out int n) ? n + 1 : 1;
                    rows.Add(new[] { seen[label] > 1 ? label + " " + seen[label] : label, r[1] });
                }
            }
            // Each field is wrapped in double quotes with inner quotes doubled, and null becomes
            // an empty quoted field; lines end in CRLF.
            Func<string, string> quote = s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
            return string.Join(",", rows.Select(r => quote(r[0]))) + "\r\n" +
                   string.Join(",", rows.Select(r => quote(r[1]))) + "\r\n";
        }
    }
}
