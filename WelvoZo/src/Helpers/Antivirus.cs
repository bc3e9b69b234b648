using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace WelvoZo.Helpers
{
    public static class Antivirus
    {
        // Every antivirus registered with Windows (reads: SecurityCenter).
        public class Product
        {
            public string name;
            public bool listedOn;          // Windows' own flags: enabled
            public bool upToDate;          // and signatures current
            public bool installed;         // the program files are on disk
            public bool running;           // a service is running from that folder
            public bool isDefender;

            /// <summary>
            /// Signature freshness is not part of this, so an out-of-date product still counts as
            /// confirmed.
            /// </summary>
            public bool Confirmed { get { return listedOn && installed && running; } }
        }

        public class Result
        {
            public Product protecting;                                              // Windows reports on, confirmed running, up to date
            public List<Product> products = new List<Product>();                    // every antivirus Windows knows of, confirmed or not
            public List<Product> unconfirmed = new List<Product>();                 // Windows lists these as on, but none is running
        }

        public static Result Detect() { return Detect("AntiVirusProduct"); }

        // Whether a third-party firewall is on and confirmed running.
        public static bool ThirdPartyFirewallRunning()
        {
            try { return Detect("FirewallProduct").products.Any(p => p.Confirmed); }
            catch (Exception e) { Program.LogError("Reading firewall products failed: " + e.Message); return false; }
        }

        static Result Detect(string kind)   // "AntiVirusProduct" or "FirewallProduct"
        {
            var result = new Result();
            // Services are listed once and reused for every product. Null means the listing
            // failed.
            var serviceFolders = RunningServiceFolders();
            using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2",
                "SELECT displayName, productState, pathToSignedProductExe, pathToSignedReportingExe FROM " + kind))
            foreach (ManagementObject av in searcher.Get())
            {
                // productState packs fields into nibbles: bits 12–15 give the on state and bits
                // 4–7 the signature state. For example, 0x1010 reads as on (1) but not up to date
                // (1, not 0).
                int state = Convert.ToInt32(av["productState"]);
                string name = Convert.ToString(av["displayName"]) ?? "";
                var p = new Product
                {
                    name = name,
                    listedOn = ((state >> 12) & 0xF) == 1,     // SECURITY_PRODUCT_STATE_ON
                    upToDate = ((state >> 4) & 0xF) == 0,      // SECURITY_PRODUCT_STATE_UPTODATE
                    isDefender = kind == "AntiVirusProduct" && Regex.IsMatch(name, @"\bDefender\b", RegexOptions.IgnoreCase)
                };
                // Defender skips the file and service checks; CheckDefender sets its flags
                // instead.
                if (p.isDefender) { CheckDefender(p); result.products.Add(p); continue; }

                var paths = new[] { Expand(av["pathToSignedProductExe"]), Expand(av["pathToSignedReportingExe"]) };
                p.installed = paths.Any(e => e.Length > 0 && File.Exists(e));
                // A product counts as running when a running service's executable sits under the
                // folder of one of its registered executables. Folders of three characters or
                // fewer, such as a drive root like C:\, are dropped because they would match every
                // service.
                p.running = serviceFolders == null                    // could not enumerate services: go by the files
                    ? p.installed
                    : paths.Where(e => e.Length > 0).Select(e => Path.GetDirectoryName(e) ?? "").Where(d => d.Length > 3)
                           .Any(folder => serviceFolders.Any(s => s.StartsWith(folder, StringComparison.OrdinalIgnoreCase)));
                result.products.Add(p);
            }

            // Confirmed products only: Windows lists leftovers from old installs too.
            result.protecting = result.products.Where(p => p.Confirmed).OrderBy(p => p.isDefender).FirstOrDefault();
            // The ordering above puts false before true, so a confirmed third-party product is
            // chosen ahead of Defender. Products Windows lists as off never land in unconfirmed.
            result.unconfirmed = result.products.Where(p => p.listedOn && !p.Confirmed).ToList();
            if (result.unconfirmed.Count > 0)
                Program.LogOutput(0, kind + " listed as on but not confirmed: " + string.Join(", ",
                    result.unconfirmed.Select(p => p.name + (p.installed ? " (installed, no running service found)" : " (program files missing)"))));
            return result;
        }

        public static string Describe(Result result)
        {
            string leftovers = result.unconfirmed.Count == 0 ? ""
                : " Windows also lists " + string.Join(" and ", result.unconfirmed.Select(p => p.name))
                  + ", but " + (result.unconfirmed.Count == 1 ? "it isn't" : "they aren't") + " running on this PC (probably left over from an uninstall).";
            if (result.protecting != null)
                return result.protecting.name + (result.protecting.upToDate ? " is on and up to date." : " is on, but its virus definitions are out of date.") + leftovers;
            if (result.unconfirmed.Count > 0)
                return "Windows lists " + string.Join(" and ", result.unconfirmed.Select(p => p.name)) + " as your antivirus, but PC Autotune couldn't confirm it's running. It may have been uninstalled or stopped. Open Windows Security to check.";
            return "No antivirus is protecting this PC right now.";
        }

        // SecurityCenter trusts products as long as something of theirs is registered, even uninstalled ones.
        // Windows Defender has its own state: its own AMServiceEnabled / RealTimeProtectionEnabled / AntivirusSignatureAge,
        // which beat the flags above.
        static void CheckDefender(Product product)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                    "SELECT AMServiceEnabled, RealTimeProtectionEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus"))
                foreach (ManagementObject s in searcher.Get())
                {
                    // Only the first row returned is used.
                    product.installed = true;   // Defender is a core part of Windows
                    product.running = Convert.ToBoolean(s["AMServiceEnabled"]) && Convert.ToBoolean(s["RealTimeProtectionEnabled"]);
                    // Defender stays listed as on only while both its service and real-time
                    // protection are enabled.
                    product.listedOn = product.listedOn && product.running;
                    // Signatures up to 7 days old count as current; at 8 days they are out of
                    // date.
                    product.upToDate = Convert.ToInt32(s["AntivirusSignatureAge"]) <= 7;
                    return;
                }
            }
            catch (Exception e) { Program.LogError("Reading Microsoft Defender's status failed: " + e.Message); }
            // Reached when the query fails or returns no rows. listedOn keeps the SecurityCenter
            // value, so Confirmed then follows productState alone.
            product.installed = product.running = true;   // cannot check: go by what the product list says
        }

        // Executable paths of every running service.
        // Returns null when the services cannot be listed, so the callers can fall back on the files.
        static List<string> RunningServiceFolders()
        {
            try
            {
                var folders = new List<string>();
                using (var q = new ManagementObjectSearcher("SELECT PathName FROM Win32_Service WHERE State = 'Running'"))
                foreach (ManagementObject s in q.Get())
                {
                    string path = Convert.ToString(s["PathName"]) ?? "";
                    // A quoted path keeps the text between the quotes. An unquoted one is cut
                    // after its first ".exe", dropping arguments, e.g.
                    // C:\Windows\system32\svchost.exe -k netsvcs gives ...\svchost.exe. A missing
                    // closing quote yields an empty string, which the length check drops.
                    path = path.StartsWith("\"") ? path.Substring(1, Math.Max(0, path.IndexOf('"', 1) - 1))
                                                 : path.Split(new[] { ".exe" }, StringSplitOptions.None)[0] + ".exe";
                    // Full executable paths are stored, and Detect matches them by prefix against
                    // product folders.
                    if (path.Length > 3) folders.Add(Environment.ExpandEnvironmentVariables(path));
                }
                return folders;
            }
            catch (Exception e) { Program.LogError("Reading Windows services failed: " + e.Message); return null; }
        }

        /// <summary>
        /// URL-style entries become empty, so they never count as files. Surrounding quotes are
        /// stripped before environment variables are expanded.
        /// </summary>
        static string Expand(object path) { string s = Convert.ToString(path) ?? ""; return s.Contains("://") ? "" : Environment.ExpandEnvironmentVariables(s.Trim('"')); }
    }
}
