/*
 * Forwards update checks, updater self-verification and update launch to the static AutoUpdater
 * helper, and process exit to Environment.Exit, so callers depend on IPelreniaUpdaterGateway
 * instead of static calls.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using AutoUpdaterHelp;

    /// <summary>
    /// Adapter that forwards calls to the static <see cref="AutoUpdater"/> helper.
    /// </summary>
    public sealed class AutoUpdaterGateway : IPelreniaUpdaterGateway
    {
        public AutoUpdaterModel.UpdateCheckResult HasNewVersion(string manifestUrl, TimeSpan frequency)
        {
            return AutoUpdater.HasNewVersion(manifestUrl, frequency);
        }

        public string VerifyUpdater(string autoUpdaterManifestUrl, Action<int> downloadNotifier)
        {
            return AutoUpdater.VerifyUpdateOfAutoUpdater(autoUpdaterManifestUrl, downloadNotifier);
        }

        public string LaunchUpdate(Version newVersion, string manifestUrl, string emailToReportIssue)
        {
            // The trailing false is always passed to AutoUpdater.Update; callers of LaunchUpdate
            // cannot change it.
            return AutoUpdater.Update(newVersion, manifestUrl, emailToReportIssue, false);
        }

        public void Exit(int exitCode)
        {
            Environment.Exit(exitCode);
        }
    }
}
