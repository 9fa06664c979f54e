namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using BaseLibrary;

    /// <summary>
    /// Names the manual shipped in the Pelrenia folder and opens it with the
    /// program the operating system associates with it.
    /// </summary>
    public class PelreniaManualOpener
    {
        public const string ManualFileName = "PelreniaManual.md";

        private readonly TextWriter writer;

        public PelreniaManualOpener()
            : this(Console.Out)
        {
        }

        public PelreniaManualOpener(TextWriter writer)
        {
            this.writer = writer;
        }

        public virtual GOSResult OpenManual(PelreniaExecutionContext context)
        {
            var manualPath = Path.Combine(context.PelreniaFolder ?? AppContext.BaseDirectory, ManualFileName);
            if (!File.Exists(manualPath))
            {
                this.writer.WriteLine("Manual not found: \"" + manualPath + "\"");
                return new GOSResult(false, "Manual not found");
            }

            this.writer.WriteLine("Manual: " + manualPath);
            try
            {
                Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception)
            {
                // No program to open it with (e.g. a terminal-only machine): the path above is enough.
            }

            return new GOSResult(true);
        }
    }
}
