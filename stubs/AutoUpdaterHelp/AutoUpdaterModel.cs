// Stand-in for the maker's auto-updater library (AutoUpdaterHelp), which cannot be had:
// only the members Pelrenia uses.
namespace AutoUpdaterHelp
{
    public static class AutoUpdaterModel
    {
        /// <summary>
        /// Outcome of an update check: the newer version the manifest names (null: none),
        /// or the reason the manifest could not be read.
        /// </summary>
        public class UpdateCheckResult
        {
            public Version NewVersion { get; set; }

            public string Error { get; set; }
        }
    }
}
