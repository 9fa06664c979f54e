/*
 * Drives updates through a gateway. CheckUpdate asks whether the manifest lists a newer version
 * and stores it in the context, NotifyPendingUpdate announces it, and Update downloads the
 * updater, launches it and exits. Update reads only PendingNewVersion, so CheckUpdate has to run
 * before it.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using BaseLibrary;

    /// <summary>
    /// Checks for, announces and launches updates through the auto-updater.
    /// The update manifest's location is a setting: the environment variable
    /// PELRENIA_UPDATE_MANIFEST (not set: no update).
    /// </summary>
    public class PelreniaUpdateService
    {
        public const string ManifestSetting = "PELRENIA_UPDATE_MANIFEST";

        /// <summary>
        /// Interval between automatic checks. An explicit update request passes TimeSpan.Zero
        /// instead.
        /// </summary>
        private static readonly TimeSpan CheckFrequency = TimeSpan.FromDays(1);

        private readonly IPelreniaUpdaterGateway gateway;
        private readonly TextWriter writer;

        public PelreniaUpdateService()
            : this(new AutoUpdaterGateway(), Console.Out)
        {
        }

        public PelreniaUpdateService(IPelreniaUpdaterGateway gateway, TextWriter writer)
        {
            this.gateway = gateway;
            this.writer = writer;
        }

        /// <summary>
        /// Read on every access, so each gateway call sees the variable's current value. When the
        /// variable is unset, null is passed on.
        /// </summary>
        private static string ManifestUrl => Environment.GetEnvironmentVariable(ManifestSetting);

        public virtual GOSResult CheckUpdate(PelreniaExecutionContext context)
        {
            var check = this.gateway.HasNewVersion(ManifestUrl, context.IsUpdate ? TimeSpan.Zero : CheckFrequency);
            // Check errors are printed only for an explicit update; background checks stay silent.
            if (context.IsUpdate && check.Error != null)
            {
                this.writer.WriteLine(check.Error);
            }

            context.PendingNewVersion = check.NewVersion;
            return new GOSResult(true);
        }

        public virtual GOSResult Update(PelreniaExecutionContext context)
        {
            if (context.PendingNewVersion == null)
            {
                this.writer.WriteLine("Pelrenia is up to date");
                return new GOSResult(true);
            }

            this.writer.WriteLine($"Updating Pelrenia to version {context.PendingNewVersion}");
            // The progress callback starts with a carriage return, so each percentage overwrites
            // the previous one on the same console line.
            var verifyError = this.gateway.VerifyUpdater(ManifestUrl, percent => this.writer.Write($"\rDownloading the updater {percent}%"));
            if (verifyError != null)
            {
                this.writer.WriteLine(verifyError);
                return new GOSResult(false, verifyError);
            }

            var launchMessage = this.gateway.LaunchUpdate(context.PendingNewVersion, ManifestUrl, string.Empty);
            // A message from the launcher ends the update without exiting, and still counts as
            // success.
            if (launchMessage != null)
            {
                this.writer.WriteLine(launchMessage);
                return new GOSResult(true, launchMessage);
            }

            // The updater runs now and replaces the files of this program once it exits.
            this.gateway.Exit(0);
            // Reached only when the gateway's Exit returns instead of ending the process.
            return new GOSResult(true);
        }

        public virtual GOSResult NotifyPendingUpdate(PelreniaExecutionContext context)
        {
            if (context.PendingNewVersion != null)
            {
                this.writer.WriteLine($"A new version of Pelrenia ({context.PendingNewVersion}) is available: run \"Pelrenia --update\"");
            }

            return new GOSResult(true);
        }
    }
}
