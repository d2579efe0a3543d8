/*
 * Finds the highest installed client version, asks the update server for the newest client and
 * launcher versions, and then either replaces the launcher and restarts, downloads and unpacks a
 * newer client, or launches at once. Cycle starts the run, the version request's completion picks
 * the branch, and Download carries each file through progress and completion callbacks that end in
 * that branch's finishing step. The public delegates are called without null checks, so they must
 * be assigned before the first Cycle.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace Launcher
{
    public static class UpdaterManager
    {
        #region handlers

        public static Action<int> OnCurrentVersionParsed;
        public static Action OnFinishLaunch;
        public static Action OnStartUpdating;
        public static Action<int, bool> OnProgressUpdating;

        #endregion

        #region state

        public static int CurrentVersion { get; private set; }
        public static bool HasSelfUpdate { get; private set; }

        // The timer calls Cycle at every tick, but the cycle goes through only once.
        private static bool started;
        /// <summary>
        /// Last percentage from any download, kept so a failed request reports where progress
        /// stopped rather than zero.
        /// </summary>
        private static int lastProcent;

        private static readonly string UpdateUrl = ConfigurationManager.AppSettings["UpdateUrl"];
        private static readonly string LauncherPath = typeof(UpdaterManager).Assembly.Location;
        private static readonly string ClientRoot = Bootstrap.DirectoryRoot + "/Tefor";

        #endregion

        #region cycle

        public static void Cycle()
        {
            if (started)
            {
                return;
            }

            // Set before any work so later ticks return even while the requests are still pending;
            // nothing resets it, so a run checks only once.
            started = true;

            // v.12 is newer than v.9, so the folder names are compared as numbers.
            CurrentVersion = !Directory.Exists(ClientRoot) ? 0 : Directory.GetDirectories(ClientRoot, "v.*")
                .Select(dir => int.TryParse(Path.GetFileName(dir).Substring(2), out int version) ? version : 0)
                .DefaultIfEmpty(0).Max();
            // From the scan above, v.9 and v.12 give 12, a folder like v.x that TryParse rejects
            // counts as 0, and no v.* folders give 0 through DefaultIfEmpty; the value is reported
            // before the remote request starts.
            OnCurrentVersionParsed(CurrentVersion);

            // WebClient raises its events on the UI thread, which the requests never block.
            var client = new WebClient();
            client.DownloadStringCompleted += OnRemoteVersionParsed;
            client.DownloadStringAsync(new Uri(UpdateUrl + "version"));
        }

        private static void OnRemoteVersionParsed(object sender, DownloadStringCompletedEventArgs e)
        {
            // A failed version request reports state false and never reaches OnFinishLaunch.
            if (e.Error != null)
            {
                OnProgressUpdating(lastProcent, false);
                return;
            }

            // Line 1 is the newest client version, line 2 the newest launcher version.
            string[] lines = e.Result.Split('\n');
            int remoteVersion = int.Parse(lines[0]);
            HasSelfUpdate = new Version(lines[1].Trim()) > typeof(UpdaterManager).Assembly.GetName().Version;

            // The launcher update takes precedence, so no client download happens in a run that
            // replaces the launcher.
            if (HasSelfUpdate)
            {
                Download("Launcher.exe", LauncherPath + ".new", () =>
                {
                    // A running file can be moved, not overwritten, so the old launcher steps aside.
                    File.Delete(LauncherPath + ".old");
                    // File.Move throws if the target exists, which is why any earlier .old is
                    // deleted first.
                    File.Move(LauncherPath, LauncherPath + ".old");
                    File.Move(LauncherPath + ".new", LauncherPath);
                    Application.Restart();
                });
            }
            else if (remoteVersion > CurrentVersion)
            {
                // For remote version 2 this gives ClientRoot/v.2.zip, fetched as UpdateUrl +
                // "v.2.zip" and unpacked into ClientRoot/v.2, the folder name the version scan
                // reads.
                string zipPath = string.Format("{0}/v.{1}.zip", ClientRoot, remoteVersion);

                // The download writes into ClientRoot, which does not exist before the first
                // install.
                Directory.CreateDirectory(ClientRoot);
                Download(Path.GetFileName(zipPath), zipPath, () =>
                {
                    ZipFile.ExtractToDirectory(zipPath, string.Format("{0}/v.{1}", ClientRoot, remoteVersion));
                    File.Delete(zipPath);
                    // Updated only after extraction and deletion succeed, so CurrentVersion
                    // matches a folder on disk.
                    CurrentVersion = remoteVersion;
                    OnFinishLaunch();
                });
            }
            else
            {
                // A remote version equal to or below the installed one launches with no download.
                OnFinishLaunch();
            }
        }

        private static void Download(string name, string path, Action onDownloaded)
        {
            // Called first, so the UI enters its download state before any progress arrives.
            OnStartUpdating();

            var client = new WebClient();
            client.DownloadProgressChanged += (sender, e) =>
            {
                lastProcent = e.ProgressPercentage;
                OnProgressUpdating(lastProcent, true);
            };
            client.DownloadFileCompleted += (sender, e) =>
            {
                // On error onDownloaded is skipped, so nothing is moved, extracted or launched.
                if (e.Error != null)
                {
                    OnProgressUpdating(lastProcent, false);
                    return;
                }

                onDownloaded();
            };
            client.DownloadFileAsync(new Uri(UpdateUrl + name), path);
        }

        #endregion
    }
}
