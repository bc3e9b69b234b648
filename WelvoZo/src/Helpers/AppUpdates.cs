/*
 * Finds, installs and tracks app upgrades by running winget as a hidden child process and reading
 * its printed text. Find runs the upgrade listing, parses the table into App rows and saves their
 * ids with a timestamp under the "AppUpdates" registry value. LastCount reads that value back,
 * minus the ids saved by SetSkipped under "AppUpdatesSkip". Update upgrades one package by exact
 * id. Run is the single place that starts winget, and Clean strips overwritten progress text from
 * each line before it is parsed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// Updates for the computer's own apps, through Windows' own package manager
    /// (winget).
    /// </summary>
    public static class AppUpdates
    {
        /// <summary>
        /// One row of the upgrade table, holding the cell texts exactly as printed after trimming.
        /// </summary>
        public class App
        {
            public string name, id, version, available;
        }

        public static bool IsAvailable
        {
            get
            {
                // Exit code 0 from "--version" counts as present; Process.Start throws when winget
                // can't be started, which reads as unavailable.
                try { return Run("--version", 30).Item1 == 0; }
                catch (Exception) { return false; }
            }
        }

        public static List<App> Find()
        {
            var result = Run("upgrade --include-unknown --accept-source-agreements --disable-interactivity", 180);
            var apps = Parse(result.Item2);
            // Each listing overwrites the saved ids and time, so LastCount reflects only the
            // latest check.
            Remember(apps.Select(a => a.id));
            return apps;
        }

        public static void Remember(IEnumerable<string> waiting)
        {
            // Materialized once because both the count and the id list are serialized from it.
            var ids = waiting.ToList();
            using (var registry = new RegistryHelper())
                registry.SetValue("AppUpdates", JsonConvert.SerializeObject(new { count = ids.Count, ids = ids, when = DateTime.Now.ToString("o") }));
        }

        public static List<string> Skipped()
        {
            try
            {
                // An absent value becomes "", which deserializes to null and falls back to an
                // empty list; malformed JSON also ends in an empty list.
                using (var registry = new RegistryHelper())
                    return JsonConvert.DeserializeObject<List<string>>(registry.GetString("AppUpdatesSkip") ?? "") ?? new List<string>();
            }
            catch (Exception) { return new List<string>(); }
        }

        public static void SetSkipped(IEnumerable<string> ids)
        {
            // Blank ids and duplicates are dropped, and at most the first 500 are kept.
            using (var registry = new RegistryHelper())
                registry.SetValue("AppUpdatesSkip", JsonConvert.SerializeObject(ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().Take(500).ToList()));
        }

        public static int? LastCount()
        {
            try
            {
                using (var registry = new RegistryHelper())
                {
                    var raw = registry.GetString("AppUpdates");
                    var saved = JsonConvert.DeserializeObject<JObject>(raw ?? "");
                    // A save older than 7 days counts as no data (null). A missing "when" makes
                    // the cast throw, which also returns null.
                    if (saved == null || DateTime.Now - (DateTime)saved["when"] > TimeSpan.FromDays(7)) return null;
                    if (saved["ids"] == null) return (int)saved["count"];
                    var skipped = Skipped();
                    // Skipped ids aren't counted: saved ids [a, b, c] with b skipped gives 2.
                    return saved["ids"].Select(t => (string)t).Count(id => !skipped.Contains(id));
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>null on success, or the message to show.</summary>
        public static string Update(string id)
        {
            // Quotes and backslashes are removed so the id can't end the quoted argument early.
            var safeId = (id ?? "").Replace("\"", "").Replace("\\", "");
            var result = Run("upgrade --id \"" + safeId + "\" --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", 1800);
            Program.LogOutput(0, "App update " + id + ": exit code " + result.Item1);
            if (result.Item1 == 0) return null;
            // On failure, the last non-blank cleaned output line becomes the message shown; with
            // no output, a generic text with the exit code is used.
            var last = result.Item2.Split('\n').Select(Clean).LastOrDefault(l => l.Trim().Length > 0);
            return string.IsNullOrEmpty(last) ? "The update didn't finish (code " + result.Item1 + ")." : last.Trim();
        }

        // winget prints a table of name, id, version, available between a header row and a blank line.
        private static List<App> Parse(string output)
        {
            var list = new List<App>();
            var lines = output.Split('\n').Select(Clean).ToArray();
            // The header row is the first line containing the three column titles, which are
            // located by position rather than fixed widths.
            var header = Array.FindIndex(lines, l => l.Contains(" Id ") && l.Contains(" Version ") && l.Contains(" Available"));
            if (header < 0) return list;
            var h = lines[header];
            // The +1 skips the leading space, so each index is where that column's text starts.
            var idAt = h.IndexOf(" Id ") + 1;
            var versionAt = h.IndexOf(" Version ") + 1;
            var availableAt = h.IndexOf(" Available") + 1;
            // No +1 here because it is only used as an end; -1 when there is no Source column,
            // which cell reads as "to end of line".
            var sourceAt = h.IndexOf(" Source");

            // header + 2 skips the separator line printed under the header.
            for (var i = header + 2; i < lines.Length; i++)
            {
                var line = lines[i];
                // The table ends at a blank line or at a line too short to reach the Available
                // column.
                if (line.Trim().Length == 0 || line.Length < availableAt) break;
                // Slices [start, end) clamped to the line; a start past the end gives "". Example:
                // a 40-char line with start 30 and end 50 gives chars 30–39.
                Func<int, int, string> cell = (start, end) => start >= line.Length ? "" :
                    line.Substring(start, Math.Max(0, Math.Min(end < 0 ? line.Length : end, line.Length) - start)).Trim();
                var app = new App { name = cell(0, idAt), id = cell(idAt, versionAt), version = cell(versionAt, availableAt), available = cell(availableAt, sourceAt) };
                // Rows whose id cell is empty or has a space are dropped, since ids never contain
                // spaces.
                if (app.id.Length > 0 && !app.id.Contains(" ")) list.Add(app);
            }
            return list;
        }

        private static string Clean(string line)
        {
            // Progress redraws use carriage returns, so only the text after the last one is kept:
            // "abc\rdef\r" becomes "def".
            var at = line.TrimEnd('\r').LastIndexOf('\r');
            return (at >= 0 ? line.Substring(at + 1) : line).TrimEnd('\r');
        }

        // Reading the live output means watching the process rather than waiting for it to end.
        private static Tuple<int, string> Run(string arguments, int timeoutSeconds)
        {
            var info = new ProcessStartInfo("winget", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            var output = new StringBuilder();
            using (var process = Process.Start(info))
            {
                // Lines arrive on a pool thread, so appends take the lock; each line gets back the
                // '\n' that the event strips.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
                process.BeginOutputReadLine();
                // Error output is read and discarded, so the child can't stall on a full error
                // pipe.
                process.BeginErrorReadLine();
                // On timeout the process is killed and -1 is returned with whatever output arrived
                // so far.
                if (!process.WaitForExit(timeoutSeconds * 1000)) { try { process.Kill(); } catch (Exception) { } lock (output) return Tuple.Create(-1, output.ToString()); }
                // The untimed wait lets the asynchronous output handlers finish before the buffer
                // is read.
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output.ToString());
            }
        }
    }
}
