using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WelvoZo
{
    /// <summary>
    /// Discovers the extended cleanup categories: location-based folders for
    /// browsers and desktop apps, plus system-level leftovers. Path discovery
    /// piggybacks on the user-profile registry helpers.
    /// </summary>
    public static class CleanupSources
    {
        /// <summary>
        /// Each source gets one of these as its category. UpdateLeftovers is also used as its own
        /// source name.
        /// </summary>
        private const string TempFiles = "Temporary files";
        private const string BrowserCaches = "Browser caches";
        private const string AppCaches = "App caches";
        private const string WindowsLeftovers = "Windows logs and crash reports";
        private const string UpdateLeftovers = "Windows Update downloads";

        /// <summary>
        /// Chromium-based browsers whose cache folders sit in a per-profile layout.
        /// </summary>
        private static readonly string[][] ChromiumBrowsers = new string[][]
        {
            new string[] { "Google Chrome", @"Google\Chrome\User Data" },
            new string[] { "Microsoft Edge", @"Microsoft\Edge\User Data" },
            new string[] { "Brave", @"BraveSoftware\Brave-Browser\User Data" },
            new string[] { "Vivaldi", @"Vivaldi\User Data" },
            new string[] { "Chromium", @"Chromium\User Data" }
        };

        /// <summary>
        /// Cache folders shared by the Chromium engine (all browsers listed above).
        /// </summary>
        private static readonly string[] ChromiumProfileCaches = new string[] { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache" };

        /// <summary>
        /// Cache folders that live directly in a browser's User Data folder, outside any
        /// profile: the shader caches.
        /// </summary>
        private static readonly string[] ChromiumSharedCaches = new string[] { "ShaderCache", "GrShaderCache", "GraphiteDawnCache" };

        /// <summary>
        /// Electron desktop apps whose cache folders sit under the roaming app data.
        /// </summary>
        private static readonly string[][] ElectronApps = new string[][]
        {
            new string[] { "Microsoft Teams (classic)", @"Microsoft\Teams" },
            new string[] { "Discord", "discord" },
            new string[] { "Slack", "Slack" }
        };

        /// <summary>
        /// Builds every cleanup category source. Browser and app folders are
        /// registered even while they don't exist.
        /// </summary>
        public static List<TempFileSource> Find()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The machine's ProgramData folder.
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Profiles are read once and reused by every source below. The path sequences passed
            // on are lazy LINQ queries, so the folder probes in FirefoxCaches and ChromiumCaches
            // run when a sequence is enumerated, which need not be while Find runs.
            List<string> users = UserProfileFolders(windows);
            List<TempFileSource> sources = new List<TempFileSource>();

            // Windows temp
            sources.Add(new FolderTempFileSource(TempFiles, "Windows temp folder", 1, new string[] { Path.Combine(windows, "Temp") }));
            // GetTempPath ends with a backslash, and trimming it gives the same form as the
            // Path.Combine entries. The current user's temp folder can also appear in the
            // per-profile list, and duplicates are not removed here.
            sources.Add(new FolderTempFileSource(TempFiles, "User temp folders", 1, users.Select(p => Path.Combine(p, @"AppData\Local\Temp")).Concat(new string[] { Path.GetTempPath().TrimEnd('\\') })));

            // internet explorer and office cache
            sources.Add(new FolderTempFileSource(TempFiles, "Internet Explorer and Office cache", 1, users.Select(p => Path.Combine(p, @"AppData\Local\Microsoft\Windows\INetCache"))));


            // Firefox: the per-profile cache2 folders
            sources.Add(new FolderTempFileSource(BrowserCaches, "Firefox", 0, users.SelectMany(FirefoxCaches)));


            // These cache folders sit directly under each install folder, with no profile level.
            // Each user gets 2 × 6 = 12 paths, e.g. AppData\Local\Opera Software\Opera
            // Stable\GPUCache, whether or not they exist.
            sources.Add(new FolderTempFileSource(BrowserCaches, "Opera", 0, users.SelectMany(p => new string[] { "Opera Stable", "Opera GX Stable" }.SelectMany(o => ChromiumProfileCaches.Select(c => Path.Combine(p, @"AppData\Local\Opera Software", o, c))))));

            // GPU shader caches: DirectX, Nvidia and AMD caches under the local app data folders.
            sources.Add(new FolderTempFileSource(AppCaches, "Graphics shader caches", 7, users.SelectMany(p => new string[] { @"AppData\Local\D3DSCache", @"AppData\Local\NVIDIA\DXCache", @"AppData\Local\NVIDIA\GLCache", @"AppData\LocalLow\NVIDIA\PerDriverVersion\DXCache", @"AppData\Local\AMD\DxCache", @"AppData\Local\AMD\DxcCache", @"AppData\Local\AMD\GLCache" }.Select(f => Path.Combine(p, f)))));


            // Windows error reporting and crash dump leftovers
            sources.Add(new FolderTempFileSource(WindowsLeftovers, "Error reports", 7, new string[]
                {
                Path.Combine( programData, @"Microsoft\Windows\WER\ReportArchive"),
                Path.Combine( programData, @"Microsoft\Windows\WER\ReportQueue"),
                Path.Combine( programData, @"Microsoft\Windows\WER\Temp")
                }.Concat(users.SelectMany(p => new string[]
                {
                Path.Combine(p, @"AppData\Local\Microsoft\Windows\WER\ReportArchive"),
                Path.Combine(p, @"AppData\Local\Microsoft\Windows\WER\ReportQueue")
                }))));
            sources.Add(new FolderTempFileSource(WindowsLeftovers, "Crash dumps", 7, new string[] { Path.Combine(windows, "Minidump"), Path.Combine(windows, "LiveKernelReports") }.Concat(users.Select(p => Path.Combine(p, @"AppData\Local\CrashDumps")))));
            sources.Add(new FolderTempFileSource(WindowsLeftovers, "Windows setup logs", 7, new string[] { Path.Combine(windows, @"Logs\CBS"), Path.Combine(windows, @"Logs\DISM") }));

            // Downloaded Windows Update payloads
            sources.Add(new FolderTempFileSource(UpdateLeftovers, UpdateLeftovers, 10, new string[] { Path.Combine(windows, @"SoftwareDistribution\Download") }));

            // chromium-based browsers: the per-profile folders plus the shared shader caches
            foreach (string[] browser in ChromiumBrowsers)
                sources.Add(new FolderTempFileSource(BrowserCaches, browser[0], 0, users.SelectMany(p => ChromiumCaches(Path.Combine(p, "AppData", "Local", browser[1])))));

            // electron desktop apps (teams, discord, slack)
            foreach (string[] app in ElectronApps)
                sources.Add(new FolderTempFileSource(AppCaches, app[0], 0, users.SelectMany(p => new string[] { "Cache", "Code Cache", "GPUCache" }.Select(c => Path.Combine(p, "AppData", "Roaming", app[1], c)))));

            // The browser and app lambdas above capture the foreach variable. C# gives each
            // iteration its own copy, so every deferred query keeps its own entry.
            return sources;
        }

        /// <summary>
        /// The existing user profile directories, excluding duplicates and paths
        /// inside the Windows folder.
        /// </summary>
        private static List<string> UserProfileFolders(string windows)
        {
            List<string> folders = new List<string>();
            foreach (string profile in RegistryUtils.AllProfiles.Values)
            {
                // A null profile path becomes empty and is skipped below. Variables such as
                // %SystemDrive% are expanded first so the existence and duplicate checks see real
                // paths.
                string folder = Environment.ExpandEnvironmentVariables(profile ?? "");
                // Profiles under the Windows folder are left out. Duplicates are compared without
                // case, so each folder is listed once.
                if (folder.Length == 0 || !Directory.Exists(folder) || folder.StartsWith(windows, StringComparison.OrdinalIgnoreCase) || folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    continue;

                folders.Add(folder);
            }

            return folders;
        }

        /// <summary>
        /// The shared and per-profile cache folders of a Chromium User Data folder.
        /// </summary>
        private static IEnumerable<string> ChromiumCaches(string userData)
        {
            // Unlike the other sources, a browser without a User Data folder contributes nothing,
            // not even its shared caches.
            if (!Directory.Exists(userData))
                yield break;

            // The shared caches are yielded before the profile listing, so they still come through
            // if that listing fails.
            foreach (string shared in ChromiumSharedCaches)
                yield return Path.Combine(userData, shared);

            string[] profiles;
            // C# forbids yield return inside a try block that has a catch, so the listing is taken
            // here and yielded outside.
            try
            {
                profiles = Directory.GetDirectories(userData);
            }
            catch (Exception)
            {
                yield break;
            }

            foreach (string path in profiles)
            {
                string name = Path.GetFileName(path);
                // Only Default, "Profile N" and Guest Profile folders count as profiles. Names are
                // compared case-sensitively.
                if (name != "Default" && !name.StartsWith("Profile ") && name != "Guest Profile")
                    continue;

                foreach (string sub in ChromiumProfileCaches)
                    yield return Path.Combine(path, sub);
            }
        }

        /// <summary>
        /// The per-profile cache2 folders under the Firefox Profiles root.
        /// </summary>
        static IEnumerable<string> FirefoxCaches(string userFolder)
        {
            string profiles = Path.Combine(userFolder, @"AppData\Local\Mozilla\Firefox\Profiles");
            if (!Directory.Exists(profiles))
                return Enumerable.Empty<string>();

            try
            {
                // Every folder under Profiles gets a cache2 path without checking that it exists.
                // GetDirectories runs inside the try; only the path building is deferred.
                return Directory.GetDirectories(profiles).Select(p => Path.Combine(p, "cache2"));
            }
            catch (Exception)
            {
                return Enumerable.Empty<string>();
            }
        }
    }
}
