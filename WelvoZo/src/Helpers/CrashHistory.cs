/*
 * Reads crash events from the System event log for a recent window and turns them into a list of
 * crashes, newest first, and then into a plain summary. LastDays asks for two kinds of event: 1001
 * from WER-SystemErrorReporting, taken as a blue screen with its bugcheck text, and 41 from
 * Kernel-Power, an unexpected shut-off whose first property is a stop code or zero. A Kernel-Power
 * event with a nonzero code only counts as its own blue screen when no reporting event lies within
 * 30 minutes of it, so one crash is not counted twice. Describe groups the blue screens by stop
 * code and adds Meaning's plain reading of each code, while MiniDumps lists recent dump files on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WelvoZo.Helpers
{
    public static class CrashHistory
    {
        public class Crash
        {
            public DateTime When;
            public bool BlueScreen;
            public string StopCode;
        }

        public static List<Crash> LastDays(int days)
        {
            // timediff measures an event's age in milliseconds. The L suffix keeps the product in
            // long, because 30 days already gives 2,592,000,000, which is more than int can hold.
            long ms = days * 86400000L;
            string query =
                "*[System[((EventID=41 and Provider[@Name='Microsoft-Windows-Kernel-Power']) " +
                "or (EventID=1001 and Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'])) " +
                "and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]";

            var blueScreens = new List<Crash>();
            var unexpected = new List<(DateTime when, uint code)>();

            using (var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query)))
            {
                EventRecord rec;
                // Stops after 200 records of both kinds together. The count is checked before the
                // next event is read, so at most 200 records are ever read.
                while (blueScreens.Count + unexpected.Count < 200 && (rec = reader.ReadEvent()) != null)
                {
                    using (rec)
                    {
                        // A record with no time is stamped with the current time, so it sorts as
                        // the newest crash.
                        DateTime when = rec.TimeCreated ?? DateTime.Now;
                        // Event 1001 keeps its stop code as text after Normalize. Event 41's first
                        // property goes through ToUInt, where 0 means no bugcheck was recorded.
                        if (rec.Id == 1001)
                            blueScreens.Add(new Crash { When = when, BlueScreen = true, StopCode = Normalize(First(rec)) });
                        else
                            unexpected.Add((when, ToUInt(First(rec))));
                    }
                }
            }

            var found = new List<Crash>(blueScreens);
            foreach (var entry in unexpected)
            {
                // Code 0 means a shut-off without a blue screen. A nonzero code is dropped when a
                // 1001 event lies within 30 minutes on either side of it. Otherwise it is
                // formatted as eight hex digits, so 292 becomes "0x00000124".
                if (entry.code == 0)
                    found.Add(new Crash { When = entry.when });
                else if (!blueScreens.Any(b => Math.Abs((b.When - entry.when).TotalMinutes) < 30))
                    found.Add(new Crash { When = entry.when, BlueScreen = true, StopCode = "0x" + entry.code.ToString("X8") });
            }
            return found.OrderByDescending(c => c.When).ToList();
        }

        public static string Describe(List<Crash> crashes)
        {
            var parts = new List<string>();
            // Groups with more crashes come first. If there are no crashes, the result is an empty
            // string.
            foreach (var group in crashes.Where(c => c.BlueScreen).GroupBy(c => c.StopCode).OrderByDescending(g => g.Count()))
            {
                parts.Add(group.Count() + (group.Count() == 1 ? " blue screen" : " blue screens")
                    + " with stop code " + group.Key
                    + (Meaning(group.Key) is string m ? " (" + m + ")" : ""));
            }
            int others = crashes.Count(c => !c.BlueScreen);
            if (others > 0)
                parts.Add(others + (others == 1 ? " sudden shut-off" : " sudden shut-offs") + " (the power was cut, the PC froze, or the power button was held down)");
            return string.Join("; ", parts);
        }

        public static string Meaning(string stopCode)
        {
            // ToUpperInvariant turns Normalize's "0x00000124" into "0X00000124", which is why
            // every case label uses an uppercase X. A null or unknown code returns null, and
            // Describe then adds no explanation.
            switch ((stopCode ?? "").ToUpperInvariant())
            {
                case "0X0000009F": return "a driver didn't handle sleep or wake-up properly, often the graphics, Wi-Fi or chipset driver";
                case "0X00000124": return "the hardware reported an error it couldn't fix, often overheating, a failing processor or memory, or overclocking";
                case "0X0000009C": return "the processor reported a hardware error, often overheating or a failing part";
                case "0X00000101": return "a processor core stopped responding, often overheating, power or a BIOS that needs updating";
                case "0X0000001A":
                case "0X0000004E": return "a memory problem: the memory (RAM) or a driver";
                case "0X00000050": return "a driver, antivirus or the memory (RAM) used memory it shouldn't";
                case "0X0000000A": return "a driver or the memory (RAM) used memory it shouldn't";
                case "0X000000D1": return "a driver used memory it shouldn't, often a network or Wi-Fi driver";
                case "0X0000003B": return "a driver or system file failed, often the graphics driver";
                case "0X0000007E":
                case "0X0000001E":
                case "0X000000BE":
                case "0X000000C2": return "a driver failed";
                case "0X00000019": return "a driver or the memory (RAM)";
                case "0X00000139": return "a driver or damaged Windows files";
                case "0X00000116": return "the graphics card or its driver stopped responding";
                case "0X000000EA": return "the graphics driver got stuck";
                case "0X00000133": return "a driver or the drive got stuck, often storage drivers or SSD firmware that needs updating";
                case "0X0000007A": return "Windows couldn't read from the drive, often a failing drive or a loose cable";
                case "0X00000154": return "the drive or its driver had a problem";
                case "0X000000EF": return "a core part of Windows stopped, often damaged Windows files or a failing drive";
                case "0X000000F4": return "a core part of Windows stopped, often the drive or damaged Windows files";
                case "0X00000144": return "a USB device or its driver";
                default: return null;
            }
        }

        public static List<string> MiniDumps(int days)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
                if (!Directory.Exists(folder)) return new List<string>();
                // Keeps files written within the last days, newest first, at most 10, each shown
                // as "name (short date and time)". Any exception gives an empty list.
                return new DirectoryInfo(folder).GetFiles("*.dmp")
                    .Where(f => f.LastWriteTime > DateTime.Now.AddDays(-days))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(10)
                    .Select(f => f.Name + " (" + f.LastWriteTime.ToString("g") + ")")
                    .ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        static string First(EventRecord record)
        {
            // Returns the first event property as invariant-culture text, or null when there is
            // none or it cannot be read.
            try { return record.Properties.Count > 0 ? Convert.ToString(record.Properties[0].Value, CultureInfo.InvariantCulture) : null; }
            catch (Exception) { return null; }
        }

        static string Normalize(string bugcheck)
        {
            // Keeps only the text before the first space or parenthesis, so "0x124 (0x0, ...)"
            // becomes "0x124" and then "0x00000124". Text that is not hex is kept as it is, and
            // empty text becomes "unknown".
            string text = (bugcheck ?? "").Trim().Split(new[] { ' ', '(' })[0];
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                uint value;
                if (uint.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                    return "0x" + value.ToString("X8");
            }
            return string.IsNullOrEmpty(text) ? "unknown" : text;
        }

        static uint ToUInt(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            ulong value;
            // Text starting with "0x" is read as hex, anything else as a decimal number. Text that
            // cannot be parsed gives 0, the same as having no code.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                uint hex;
                return uint.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex) ? hex : 0;
            }
            return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? (uint)value : 0;
        }
    }

}
