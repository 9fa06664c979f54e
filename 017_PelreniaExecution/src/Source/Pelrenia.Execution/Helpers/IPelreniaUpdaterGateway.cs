namespace Pelrenia.Execution.Helpers
{
    using System;
    using AutoUpdaterHelp;

    /// <summary>
    /// The auto-updater operations Pelrenia uses (implemented by <see cref="AutoUpdaterGateway"/>).
    /// </summary>
    public interface IPelreniaUpdaterGateway
    {
        AutoUpdaterModel.UpdateCheckResult HasNewVersion(string manifestUrl, TimeSpan frequency);

        string VerifyUpdater(string autoUpdaterManifestUrl, Action<int> downloadNotifier);

        string LaunchUpdate(Version newVersion, string manifestUrl, string emailToReportIssue);

        void Exit(int exitCode);
    }
}
