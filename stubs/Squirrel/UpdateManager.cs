// STAND-IN for the Squirrel.Windows package, which is not served here: it reads the RELEASES list at
// the update URL and compares its versions with the running program's. Installing a release is not
// rebuilt: UpdateApp only fetches the newest package. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Squirrel
{
    /// <summary>
    /// One line of RELEASES: "SHA1 FILENAME SIZE", the version taken from the file name.
    /// </summary>
    public class ReleaseEntry
    {
        private static readonly Regex NameRegex = new Regex(@"-(\d+(\.\d+){0,3})-(full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        public Version Version { get; set; }
        public string Filename { get; set; }
        public bool IsDelta { get; set; }

        internal static ReleaseEntry Parse(string line)
        {
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var match = parts.Length > 1 ? NameRegex.Match(parts[1]) : Match.Empty;
            return match.Success
                ? new ReleaseEntry { Filename = parts[1], Version = new Version(match.Groups[1].Value), IsDelta = match.Groups[3].Value.ToLowerInvariant() == "delta" }
                : null;
        }
    }

    public class UpdateInfo
    {
        public ReleaseEntry CurrentlyInstalledVersion { get; set; }
        public ReleaseEntry FutureReleaseEntry { get; set; }
        public List<ReleaseEntry> ReleasesToApply { get; set; }

        /// <summary>
        /// The notes live inside the packages, which the stand-in does not open: none.
        /// </summary>
        public Dictionary<ReleaseEntry, string> FetchReleaseNotes()
        {
            return new Dictionary<ReleaseEntry, string>();
        }
    }

    public class UpdateManager : IDisposable
    {
        private readonly string _url;

        public UpdateManager(string url)
        {
            _url = url.TrimEnd('/');
        }

        private static string ExePath => Assembly.GetEntryAssembly().Location;

        private static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.GetFileNameWithoutExtension(ExePath) + ".url");

        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false)
        {
            string releases;
            using (var client = new WebClient())
                releases = await client.DownloadStringTaskAsync(_url + "/RELEASES");

            var current = Assembly.GetEntryAssembly().GetName().Version;
            var entries = releases.Split('\n').Select(ReleaseEntry.Parse).Where(e => e != null && !(ignoreDeltaUpdates && e.IsDelta)).ToList();
            var newer = entries.Where(e => e.Version > current).OrderBy(e => e.Version).ToList();
            return new UpdateInfo
            {
                CurrentlyInstalledVersion = new ReleaseEntry { Version = current },
                FutureReleaseEntry = newer.LastOrDefault(e => !e.IsDelta),
                ReleasesToApply = newer
            };
        }

        /// <summary>
        /// Fetches the newest full package into the user's local application folder.
        /// </summary>
        public async Task<ReleaseEntry> UpdateApp()
        {
            var newest = (await CheckForUpdate(true)).FutureReleaseEntry;
            if (newest == null)
                return null;

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetFileNameWithoutExtension(ExePath), "packages");
            Directory.CreateDirectory(dir);
            using (var client = new WebClient())
                await client.DownloadFileTaskAsync(_url + "/" + newest.Filename, Path.Combine(dir, newest.Filename));
            return newest;
        }

        /// <summary>
        /// An internet shortcut to the program on the desktop.
        /// </summary>
        public void CreateShortcutForThisExe()
        {
            File.WriteAllText(ShortcutPath, "[InternetShortcut]\r\nURL=" + new Uri(ExePath).AbsoluteUri + "\r\n");
        }

        public void RemoveShortcutForThisExe()
        {
            File.Delete(ShortcutPath);
        }

        public void Dispose()
        {
        }
    }

    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Runs the hook that the installer's argument asks for, then ends the program; does
        /// nothing on a normal start.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length < 3)
                return;

            var hooks = new Dictionary<string, Action<Version>>
            {
                { "--squirrel-install", onInitialInstall },
                { "--squirrel-updated", onAppUpdate },
                { "--squirrel-obsolete", onAppObsoleted },
                { "--squirrel-uninstall", onAppUninstall }
            };
            if (!hooks.TryGetValue(args[1], out var hook))
                return;

            hook?.Invoke(new Version(args[2]));
            Environment.Exit(0);
        }
    }
}
