// Stand-in for the maker's auto-updater library (AutoUpdaterHelp), which cannot be had.
// It reads the update manifest only from the location it is given (a local file path or a
// file: URI; none given means no update), never from a fixed address, downloads nothing,
// launches nothing and replaces no files.
namespace AutoUpdaterHelp
{
    using System.Reflection;

    public static class AutoUpdater
    {
        /// <summary>
        /// Reads the newest version from the first line of the manifest and compares it with
        /// the version of the running program. The stand-in checks at every call (frequency unused).
        /// </summary>
        public static AutoUpdaterModel.UpdateCheckResult HasNewVersion(string manifestUrl, TimeSpan frequency)
        {
            var result = new AutoUpdaterModel.UpdateCheckResult();
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                return result;
            }

            var path = Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : manifestUrl;
            if (!File.Exists(path) || !Version.TryParse(File.ReadLines(path).FirstOrDefault()?.Trim(), out var latest))
            {
                result.Error = "Update manifest not readable: " + manifestUrl;
                return result;
            }

            var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            result.NewVersion = latest > current ? latest : null;
            return result;
        }

        /// <summary>
        /// The updater itself is never replaced by the stand-in: returns null (nothing to report).
        /// </summary>
        public static string VerifyUpdateOfAutoUpdater(string autoUpdaterManifestUrl, Action<int> downloadNotifier)
        {
            return null;
        }

        /// <summary>
        /// Returns the message that no updater was launched (null would mean the program must exit
        /// so that the updater replaces its files).
        /// </summary>
        public static string Update(Version newVersion, string manifestUrl, string emailToReportIssue, bool isSilent)
        {
            return $"Update to version {newVersion} (manifest {manifestUrl}): the stand-in updater replaces no files.";
        }
    }
}
