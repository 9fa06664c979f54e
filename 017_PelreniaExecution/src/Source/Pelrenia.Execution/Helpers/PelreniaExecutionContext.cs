namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;

    /// <summary>
    /// Mutable execution state carried across the runtime. PelreniaClass builds
    /// the context while parsing the arguments and prior to the run; the
    /// remaining services consume it without recomputing values they don't
    /// own.
    /// </summary>
    public class PelreniaExecutionContext
    {
        /// <summary>
        /// -1 and 'I' are the values before platform detection and argument parsing change them.
        /// </summary>
        public int Os { get; set; } = -1;

        public char Mode { get; set; } = 'I';

        public string PelreniaFolder { get; set; }

        public string FolderPath { get; set; }

        public string FileName { get; set; }

        public string FileFullPath { get; set; }

        public string SinText { get; set; }

        public string SinTextBack { get; set; }

        public string OsVersionStr { get; set; }

        public bool IsError { get; set; }

        public bool IsWriteResult { get; set; }

        public bool IsWriteCharts { get; set; }

        public bool IsCode { get; set; }

        public bool IsAdjustSyntax { get; set; }

        public bool IsNoRewritePelrenia { get; set; }

        public bool IsUpdate { get; set; }

        public bool IsManual { get; set; }

        public bool IsInterpret { get; set; }

        public bool IsHelpRequested { get; set; }

        public TimeSpan ElapsedAtFinish { get; set; }

        public Version PendingNewVersion { get; set; }

        /// <summary>
        /// Returns the absolute path for an output artifact named
        /// "{FileName}{suffix}" in FolderPath.
        /// </summary>
        public string ResolveOutputPath(string suffix)
        {
            if (string.IsNullOrWhiteSpace(this.FolderPath) || string.IsNullOrWhiteSpace(this.FileName))
            {
                return string.Empty;
            }

            return Path.Combine(this.FolderPath, this.FileName + suffix);
        }
    }
}
