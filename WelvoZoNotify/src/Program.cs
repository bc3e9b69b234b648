/*
 * Acts as a command-line notifier with several modes, picked from the arguments in a fixed order.
 * /install and /uninstall call NotifyTask and exit. /updated and /done each show one CornerWindow
 * note that closes itself after two minutes. With none of these, a per-session mutex lets one
 * instance show a missed tune-up reminder and then the problem alerts. Alerts are read as JSON
 * from SettingsKey under HKLM and checked against a per-user record in UserKey of which ones were
 * shown and when. The user's choice in AlertWindow either snoozes until tomorrow or marks every
 * alert as seen today.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelvoZo.Notify
{
    static class Program
    {
        /// <summary>
        /// Opened only for reading here, always through the 64-bit registry view.
        /// </summary>
        internal const string SettingsKey = @"SOFTWARE\WelvoZo";
        /// <summary>
        /// Per-user key under HKCU that holds IconsFor, Seen and Snooze. Writers open it with
        /// CreateSubKey, so it is made if missing.
        /// </summary>
        internal const string UserKey = @"Software\WelvoZo\Notify";

        /// <summary>
        /// Called only with flags 0 and null items, as a broadcast that file associations changed.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        // An update can replace the app's icons while Windows is still showing
        // the ones from the previous version, because Windows caches what it
        // has drawn. Say the icons changed so Explorer draws them again.
        private static void RefreshIconsAfterUpdate()
        {
            // Any failure, such as a registry error, is ignored: refreshing icons is best effort
            // and must not stop the notifier.
            try
            {
                // The shell treats an association change as a reason to rebuild its icon cache.
                const int SHCNE_ASSOCCHANGED = 0x08000000;
                string version = Application.ProductVersion;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserKey))
                {
                    // Runs once per version. A missing value converts to "", which never matches,
                    // so the first run always notifies.
                    if (Convert.ToString(key.GetValue("IconsFor")) == version) return;
                    SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
                    // Written only after the notify, so if anything before it throws, the next
                    // launch tries again.
                    key.SetValue("IconsFor", version);
                }
            }
            catch (Exception) { }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // These are checked before the icon refresh and before everything else; the exit code
            // is 0 on success and 1 on failure.
            if (args.Any(a => a.Equals("/install", StringComparison.OrdinalIgnoreCase)))
                return NotifyTask.Install() ? 0 : 1;
            if (args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
                return NotifyTask.Remove() ? 0 : 1;

            // Don't let the app, this notifier or notifications keep showing
            // an out-of-date icon after an update.
            RefreshIconsAfterUpdate();

            // PC Autotune calls this after it installs its own update, so the
            // person finds a confirmation when they come back instead of a
            // window that opened by itself.
            int updated = Array.FindIndex(args, a => a.Equals("/updated", StringComparison.OrdinalIgnoreCase));
            // This path runs before the mutex, so it does not block a normal alert instance or get
            // blocked by one.
            if (updated >= 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Takes the next argument only if it has two to four dot-separated number groups.
                // For example, "3.2.1" is kept, but "3.x" or "/done" gives "", and the text falls
                // back to "up to date".
                string version = updated + 1 < args.Length && System.Text.RegularExpressions.Regex.IsMatch(args[updated + 1], @"^\d+(\.\d+){1,3}$")
                    ? args[updated + 1]
                    : "";
                var note = new CornerWindow(
                    "PC Autotune updated itself",
                    "PC Autotune is now " + (version.Length > 0 ? "version " + version : "up to date") +
                    ". It installed while you weren't using it and reopened where you left off. There's nothing you need to do.",
                    new[] { "OK" });
                // Closes the note after 120000 ms (two minutes) if nobody clicks OK. Stop comes
                // first so Tick runs only once.
                var closeTimer = new Timer { Interval = 120000 };
                closeTimer.Tick += (s, e) => { closeTimer.Stop(); note.Close(); };
                closeTimer.Start();
                Application.Run(note);
                return 0;
            }

            // The main app calls this when a tune-up has finished, so the person
            // learns about it when they happen to be at the computer.
            int done = Array.FindIndex(args, a => a.Equals("/done", StringComparison.OrdinalIgnoreCase));
            if (done >= 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The outcome is the next argument unless it starts with "/". For "/done
                // /scheduled" it is empty and that sentence is left out. Longer text is cut to 200
                // characters.
                string outcome = done + 1 < args.Length && !args[done + 1].StartsWith("/") ? args[done + 1] : "";
                if (outcome.Length > 200) outcome = outcome.Substring(0, 200);
                bool scheduled = args.Any(a => a.Equals("/scheduled", StringComparison.OrdinalIgnoreCase));
                // Null when the plan is not business, and "" for business with no name. Both give
                // "Your IT team".
                string who = Company();
                string lead = scheduled
                    ? "Your scheduled tune-up ran in the background while you were away. "
                    : (string.IsNullOrEmpty(who) ? "Your IT team" : "The IT team at " + who) + " ran a tune-up on this PC in the background. ";

                var note = new CornerWindow(
                    scheduled ? "PC Autotune tuned up your PC" : "PC Autotune tune-up has just completed",
                    lead + (outcome.Length > 0 ? outcome + " " : "") + "There's nothing you need to do.",
                    new[] { "OK" });
                var timer = new Timer { Interval = 120000 };
                timer.Tick += (s, e) => { timer.Stop(); note.Close(); };
                timer.Start();
                Application.Run(note);
                return 0;
            }

            // Local\ scopes the mutex to this session. Ownership is held until the using block
            // ends, so a second instance started meanwhile sees first == false and exits with 0.
            using (var mutex = new System.Threading.Mutex(true, @"Local\DrataRa", out bool first))
            {
                if (!first) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // Shows the reminder as if one was missed at noon yesterday, then exits
                    // without checking alerts.
                    if (args.Any(a => a.Equals("/testtune", StringComparison.OrdinalIgnoreCase)))
                    {
                        TuneUpReminder.Show(DateTime.Today.AddDays(-1).AddHours(12));
                        return 0;
                    }
                    // A failing reminder is only logged, so alerts are still checked afterwards.
                    DateTime? missed = TuneUpReminder.Missed();
                    if (missed != null) TuneUpReminder.Show(missed.Value);
                }
                catch (Exception e) { Log("Tune-up reminder failed: " + e.Message); }
                try
                {
                    bool test = args.Any(a => a.Equals("/test", StringComparison.OrdinalIgnoreCase));
                    // Test mode uses the fixed samples and skips pruning, snoozing, filtering and
                    // every write to Seen.
                    List<Alert> alerts = test ? Sample() : Current();
                    // Returns before Seen is read, so an empty alert list leaves the stored record
                    // unchanged.
                    if (alerts.Count == 0) return 0;

                    Dictionary<string, DateTime> seen = Seen();
                    if (!test)
                    {
                        // Forget problems that have since been fixed, so one that
                        // comes back is reported again.
                        var active = new HashSet<string>(alerts.Select(a => a.id));
                        // ToList copies the keys first, because removing entries while enumerating
                        // the dictionary would throw.
                        foreach (string stale in seen.Keys.Except(active).ToList()) seen.Remove(stale);
                        SaveSeen(seen);

                        // Snooze is checked after pruning, so problems that got fixed are
                        // forgotten even during a snooze.
                        if (Snoozed()) return 0;
                    }

                    // An alert counts as fresh if it was never shown, or if it is "bad" and was
                    // last shown at least RemindSeriousEvery ago. For example, a bad alert shown
                    // three days ago comes back today. A warning stays quiet for as long as it
                    // remains active.
                    var fresh = test ? alerts : alerts
                        .Where(a => !seen.TryGetValue(a.id, out DateTime last) ||
                                    (a.level == "bad" && DateTime.Today - last >= RemindSeriousEvery))
                        .ToList();
                    if (fresh.Count == 0) return 0;

                    // The window gets every current alert, not just the fresh ones. Sorting on the
                    // bool puts "bad" first and keeps the order within each group.
                    var window = new AlertWindow(
                        alerts.OrderByDescending(a => a.level == "bad").ToList(),
                        Company());
                    Application.Run(window);

                    if (!test)
                    {
                        // Only "Remind me tomorrow" skips marking the alerts as seen. After the
                        // snooze they are still unseen and show again. Every other way of closing,
                        // including the cross, marks them all as seen today.
                        if (window.Choice == AlertWindow.Result.RemindTomorrow) Snooze();
                        else
                        {
                            foreach (Alert a in alerts) seen[a.id] = DateTime.Today;
                            SaveSeen(seen);
                        }
                    }
                    return 0;
                }
                catch (Exception e)
                {
                    // Bad JSON from Current also ends here, because ReadObject throws.
                    Log("Alert window failed: " + e.Message);
                    return 1;
                }
            }
        }

        /// <summary>
        /// How often an unresolved "bad" alert is shown again after it was last shown.
        /// </summary>
        private static readonly TimeSpan RemindSeriousEvery = TimeSpan.FromDays(3);

        /// <summary>
        /// Maps the JSON members of the same names. Any level other than "bad" is drawn as a
        /// warning.
        /// </summary>
        [DataContract]
        public class Alert
        {
            [DataMember] public string id;
            [DataMember] public string level;
            [DataMember] public string title;
            [DataMember] public string detail;
            [DataMember] public string action;
        }

        private static List<Alert> Current()
        {
            // A missing key leaves key null, so json is "" and the method returns an empty list.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(SettingsKey))
            {
                string json = Convert.ToString(key?.GetValue("Alerts")) ?? "";
                if (json.Length == 0) return new List<Alert>();
                // The main app wrote this more than a week ago and has not
                // checked since, so the app may not even be running. Left alone
                // this would say "needs attention" about a problem that might
                // have cleared days ago.
                if (DateTime.TryParse(Convert.ToString(key.GetValue("AlertsChecked")), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime checkedAt) &&
                    DateTime.UtcNow - checkedAt.ToUniversalTime() > TimeSpan.FromDays(7))
                    return new List<Alert>();
                // Entries without an id or title are dropped, since id keys the Seen record and
                // title is always displayed.
                using (var input = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return ((List<Alert>)new DataContractJsonSerializer(typeof(List<Alert>)).ReadObject(input))
                        .Where(a => !string.IsNullOrEmpty(a.id) && !string.IsNullOrEmpty(a.title)).ToList();
            }
        }

        private static string Company()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(SettingsKey))
            {
                return Convert.ToString(key?.GetValue("CloudPlan")) == "business"
                    ? Convert.ToString(key.GetValue("CloudCompany")) ?? ""
                    : null;
            }
        }

        // Each problem and the day it was last shown, e.g. "disk-full=2026-06-01".
        private static Dictionary<string, DateTime> Seen()
        {
            // Malformed parts are skipped. If an id appears twice, the later date wins.
            var result = new Dictionary<string, DateTime>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserKey))
            {
                foreach (string part in (Convert.ToString(key?.GetValue("Seen")) ?? "")
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Split('=');
                    // An entry is kept only when there is exactly one "=" and the date matches
                    // yyyy-MM-dd in the invariant culture.
                    if (kv.Length == 2 && DateTime.TryParseExact(kv[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when))
                        result[kv[0]] = when;
                }
            }
            return result;
        }

        private static void SaveSeen(Dictionary<string, DateTime> seen)
        {
            // Replaces the whole value. An empty dictionary writes "", which Seen reads back as
            // empty.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserKey))
                key.SetValue("Seen", string.Join(";", seen.Select(s => s.Key + "=" + s.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Snooze writes tomorrow's date, so this is true for the rest of today and false from
        /// tomorrow on. A missing or unparseable value means no snooze.
        /// </summary>
        private static bool Snoozed()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserKey))
                return DateTime.TryParseExact(Convert.ToString(key?.GetValue("Snooze")), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    && DateTime.Today < date;
        }

        private static void Snooze()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserKey))
                key.SetValue("Snooze", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One "bad" and one "warn" alert, so test mode shows both colours and the serious
        /// headline.
        /// </summary>
        private static List<Alert> Sample()
        {
            return new List<Alert>
            {
                new Alert { id = "drive-failing", level = "bad", title = "A drive is failing", detail = "The drive reports it's failing. Back up your files today, then have the drive replaced." },
                new Alert { id = "disk-full", level = "warn", title = "The drive is nearly full", detail = "Only 8 GB free (4%). Windows slows down when the drive is nearly full." },
            };
        }

        /// <summary>
        /// Appends a timestamped line to alerts.log in the user's local application data folder.
        /// All errors are swallowed, so calling it from a catch block cannot throw again.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvoZo");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "alerts.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }

    internal sealed class AlertWindow : Form
    {
        /// <summary>
        /// Choice starts as Dismissed, the enum's zero value, and stays that way when the window is
        /// closed by the cross or "Got it".
        /// </summary>
        public enum Result { Dismissed, RemindTomorrow, Opened }
        private const string HelpUrl = "https://www.vendor.example/contact";

        internal static readonly Color Accent = Color.FromArgb(46, 124, 246);
        internal static readonly Color Ink = Color.FromArgb(29, 36, 51);
        internal static readonly Color Muted = Color.FromArgb(90, 98, 115);
        private static readonly Color Bad = Color.FromArgb(180, 35, 24);
        private static readonly Color Warn = Color.FromArgb(161, 92, 0);

        public Result Choice { get; private set; }

        public AlertWindow(List<Program.Alert> alerts, string company)
        {
            Text = "PC Autotune";
            // Borderless, top-most and placed by hand. OnPaint draws the frame.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);
            // Sizes are given in pixels at 96 DPI and scaled for higher DPI settings.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            // The one-pixel padding keeps children off the border that OnPaint draws.
            Padding = new Padding(1);
            // If the icon can't be read, the default form icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            // Every row is capped at width - 36 = 364 px, which is 400 minus the card's 18 px
            // padding on each side.
            const int width = 400;
            // Placed at y = 4, just under the 4-pixel accent stripe.
            var card = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 14, 18, 16),
                BackColor = Color.White,
                Location = new Point(1, 4)
            };

            // Heading, with a small close cross at the corner.
            var headingRow = new Panel { Width = width - 36, Height = 28, Margin = new Padding(0) };
            headingRow.Controls.Add(new Label
            {
                Text = "PC Autotune",
                ForeColor = Accent,
                Font = new Font(Font, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, 4)
            });
            // At x = 344 it sits near the right edge of the 364-px heading row.
            var close = new Label
            {
                Text = "✕",
                ForeColor = Muted,
                AutoSize = true,
                Cursor = Cursors.Hand,
                Location = new Point(width - 56, 2),
                Font = new Font("Segoe UI", 11)
            };
            close.Click += (s, e) => Close();
            headingRow.Controls.Add(close);
            card.Controls.Add(headingRow);

            bool serious = alerts.Any(a => a.level == "bad");
            // For example, one bad alert gives "Your PC needs attention", and three warnings give
            // "PC Autotune found 3 problems".
            card.Controls.Add(Line(
                alerts.Count == 1
                    ? (serious ? "Your PC needs attention" : "PC Autotune found a problem")
                    : (serious ? "Your PC needs attention: " : "PC Autotune found ") + alerts.Count + " problems",
                width, new Font("Segoe UI Semibold", 12.5f), Ink, 4));

            // At most four alerts are listed. With six, four are shown plus "…and 2 more".
            foreach (var alert in alerts.Take(4))
            {
                card.Controls.Add(Line(alert.title, width, new Font(Font, FontStyle.Bold), alert.level == "bad" ? Bad : Warn, 10));
                if (!string.IsNullOrEmpty(alert.detail))
                    card.Controls.Add(Line(alert.detail, width, Font, Muted, 2));
            }
            if (alerts.Count > 4)
                card.Controls.Add(Line("…and " + (alerts.Count - 4) + " more in PC Autotune.", width, Font, Muted, 8));

            // Business plans get the IT team note, and only non-business plans get the help link
            // below. The two never appear together.
            if (!string.IsNullOrEmpty(company))
                card.Controls.Add(Line("Your IT team at " + company + " can see this too.", width, Font, Muted, 12));

            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0, 14, 0, 0),
                MaximumSize = new Size(width - 36, 0)
            };
            // OpenApp closes the window only if the launch worked.
            buttons.Controls.Add(Button("Open PC Autotune", true, (s, e) => { OpenApp(); }));
            // Choice is set before Close, so Main can read it once Application.Run returns.
            buttons.Controls.Add(Button("Remind me tomorrow", false, (s, e) => { Choice = Result.RemindTomorrow; Close(); }));
            buttons.Controls.Add(Button("Got it", false, (s, e) => Close()));
            card.Controls.Add(buttons);

            if (string.IsNullOrEmpty(company))
            {
                var help = new LinkLabel
                {
                    Text = "Get help from PC Autotune",
                    AutoSize = true,
                    Margin = new Padding(0, 10, 0, 0),
                    LinkColor = Accent,
                    ActiveLinkColor = Accent
                };
                // The window closes even if Start returns false.
                help.LinkClicked += (s, e) => { Start(HelpUrl); Close(); };
                card.Controls.Add(help);
            }

            Controls.Add(card);
            // The height is the card's height plus its 4-px offset and 2 px for the border.
            ClientSize = new Size(width, card.PreferredSize.Height + 6);

            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Bottom-right corner of the primary screen's working area, 16 px in from each edge.
            Location = new Point(work.Right - Width - 16, work.Bottom - Height - 16);
        }

        /// <summary>
        /// Shows without taking focus from whatever the person is typing in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            // 0x00020000 is the CS_DROPSHADOW class style, which gives the borderless window a
            // shadow.
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws the accent stripe across the top and a one-pixel grey border, both sized to
            // the current client area.
            using (var blue = new SolidBrush(Accent))
                e.Graphics.FillRectangle(blue, 0, 0, ClientSize.Width, 4);
            using (var line = new Pen(Color.FromArgb(214, 219, 228)))
                e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Makes an auto-sized label that wraps at the same 364-px width as the card, with top as
        /// its gap above.
        /// </summary>
        internal static Label Line(string text, int width, Font font, Color color, int top)
        {
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                AutoSize = true,
                MaximumSize = new Size(width - 36, 0),
                Margin = new Padding(0, top, 0, 0)
            };
        }

        /// <summary>
        /// The primary style is a filled accent button and the others are outlined. Shared with
        /// other windows, since it is internal.
        /// </summary>
        internal static Button Button(string text, bool primary, EventHandler click)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat
            };
            b.BackColor = primary ? Accent : Color.White;
            b.ForeColor = primary ? Color.White : Accent;
            b.Font = new Font("Segoe UI Semibold", 9.5f);
            b.Padding = new Padding(8, 3, 8, 3);
            b.Margin = new Padding(0, 0, 8, 6);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(214, 219, 228);
            b.Click += click;
            return b;
        }

        private void OpenApp()
        {
            // Expects the main app's executable in the same folder as this notifier.
            string exe = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "WelvoZoBase.exe");
            if (Start(exe))
            {
                Choice = Result.Opened;
                Close();
            }
            // If the app can't be opened, keep the alert on screen rather than
            // closing it and pretending something happened.
        }

        /// <summary>
        /// Returns false only for Win32Exception, such as a missing file. Other exceptions are not
        /// caught here.
        /// </summary>
        private static bool Start(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }
}
