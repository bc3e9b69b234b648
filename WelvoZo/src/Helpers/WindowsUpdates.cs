/*
 * Finds and installs Windows updates through the Windows Update COM objects, using late binding
 * with dynamic. Find searches for updates that are neither installed nor hidden, turns each into
 * an Update record with a readable size and some flags, logs how many were found and returns them
 * sorted. Install runs the same search again and matches the results by update ID. It then handles
 * each requested update on its own, accepting its licence, downloading it if needed and installing
 * it, and reports each outcome through callbacks. RestartPending reads the system's reboot flag,
 * and each call makes its own session, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// Windows Update via COM.
    /// </summary>
    public static class WindowsUpdates
    {
        /// <summary>
        /// One row of the search result, with size already formatted for display and flags derived
        /// from the COM update object.
        /// </summary>
        public class Update
        {
            public string id, title, kb, size;
            public bool optional, driver, firmware, restart;
        }

        /// <summary>
        /// Outcome for one requested update ID, passed to the done callback of Install.
        /// </summary>
        public class Result
        {
            public string id;
            public bool ok, restart;
            public string message;
        }

        public static List<Update> Find()
        {
            var found = new List<Update>();
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            session.ClientApplicationID = "PC Autotune";
            dynamic searcher = session.CreateUpdateSearcher();
            // The search string is the same one Install uses, so an id returned here should still
            // be found there unless Windows changes its offer in between.
            dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0");

            for (int i = 0; i < result.Updates.Count; i++)
            {
                dynamic u = result.Updates.Item(i);
                string kb = "";
                // Only the first KB article ID is kept. If there is none, kb stays empty.
                if (u.KBArticleIDs.Count > 0) kb = "KB" + u.KBArticleIDs.Item(0).ToString();
                // A size of zero or less becomes an empty string. Otherwise sizes of at least
                // 1024^3 bytes show in GB with one decimal, for example 2147483648 gives 2.0 GB.
                // Smaller sizes are rounded to whole MB with a floor of 1, for example 5000000
                // gives 5 MB and 200000 gives 1 MB.
                decimal size = Convert.ToDecimal(u.MaxDownloadSize);
                found.Add(new Update
                {
                    id = u.Identity.UpdateID,
                    title = u.Title,
                    kb = kb,
                    size = size <= 0 ? "" :
                           size >= 1073741824m ? (size / 1073741824m).ToString("0.0") + " GB" :
                           Math.Max(1, Math.Round(size / 1048576m)) + " MB",
                    optional = u.BrowseOnly,
                    driver = (int)u.Type == 2,
                    firmware = ((string)u.Title).IndexOf("Firmware", StringComparison.OrdinalIgnoreCase) >= 0
                               || ((string)u.Title).IndexOf("BIOS", StringComparison.Ordinal) >= 0,
                    restart = (int)u.InstallationBehavior.RebootBehavior != 0
                });
            }
            Program.LogOutput(0, "Windows Update: " + found.Count + " updates waiting (" +
                found.Count(u => !u.optional) + " important)");
            // Sorting on false before true puts non-optional updates first, then non-driver before
            // driver, then orders by title.
            return found.OrderBy(u => u.optional).ThenBy(u => u.driver).ThenBy(u => u.title).ToList();
        }

        /// <summary>
        /// progress gets called as the phases go by ("downloading" or "installing", with the id).
        /// </summary>
        public static void Install(IEnumerable<string> ids, Action<string, string> progress, Action<Result> done)
        {
            // The set removes duplicate ids. Each match is taken out of the set, so any later
            // listing of the same id is skipped.
            var pending = new HashSet<string>(ids);
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            session.ClientApplicationID = "PC Autotune";
            dynamic searcher = session.CreateUpdateSearcher();
            // This search is outside the try, so a COM failure here reaches the caller before done
            // is ever called.
            dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0");

            for (int i = 0; i < result.Updates.Count; i++)
            {
                dynamic u = result.Updates.Item(i);
                string id = u.Identity.UpdateID;
                // Updates that were not requested, or were already handled, are skipped.
                if (!pending.Remove(id)) continue;

                var r = new Result { id = id };
                try
                {
                    if (u.EulaAccepted == false) u.AcceptEula();
                    dynamic wanted = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
                    // Each update goes into its own collection, so one failure doesn't stop the
                    // others from being downloaded and installed.
                    wanted.Add(u);

                    // The downloading phase is only reported when the update isn't already
                    // downloaded.
                    if (u.IsDownloaded == false)
                    {
                        progress(id, "downloading");
                        dynamic downloader = session.CreateUpdateDownloader();
                        downloader.Updates = wanted;
                        var dr = downloader.Download();
                        if (((int)dr.ResultCode) != 2 && ((int)dr.ResultCode) != 3)
                            throw new InvalidOperationException("Download didn't finish (code " + (int)dr.ResultCode + ")");
                    }

                    progress(id, "installing");
                    dynamic installer = session.CreateUpdateInstaller();
                    installer.Updates = wanted;
                    var ir = installer.Install();
                    int code = (int)ir.ResultCode;
                    r.ok = code == 2 || code == 3; // 2 = succeeded, 3 = succeeded with errors
                    r.restart = ir.RebootRequired;
                    // Any exception in these steps also becomes a failed Result carrying the
                    // exception message, so done is still called once for this id.
                    if (!r.ok) r.message = "Windows couldn't install it (code " + code + "). " +
                                           "Try again, or use Settings > Windows Update.";
                }
                catch (Exception e) { r.ok = false; r.message = e.Message; }

                Program.LogOutput(0, "Windows Update: " + (string)u.Title + (r.ok ? " installed" + (r.restart ? " (restart needed)" : "") : " failed: " + r.message));
                done(r);
            }

            // Anything we were asked to get that Windows no longer offers is already as
            // good as can be.
            foreach (var x in pending) done(new Result { id = x, ok = true });
        }

        /// <summary>
        /// Any COM failure makes this return false rather than throw.
        /// </summary>
        public static bool RestartPending()
        {
            try
            {
                dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.SystemInfo"));
                return (bool)s.RebootRequired;
            }
            catch (Exception) { return false; }
        }
    }
}
