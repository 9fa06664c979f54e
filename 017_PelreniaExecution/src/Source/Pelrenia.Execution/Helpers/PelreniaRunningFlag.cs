namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using BaseLibrary;

    /// <summary>
    /// Flag files in the Pelrenia folder: one per running instance, so the updater does not
    /// replace the binaries in use, and the one the updater leaves while it works.
    /// </summary>
    public class PelreniaRunningFlag
    {
        public const string UpdatingFlagName = "Pelrenia.updating";

        public virtual GOSResult Create(PelreniaExecutionContext context)
        {
            try
            {
                // One file per process, since the name carries the process id; the content is the
                // local creation time in round-trip format.
                File.WriteAllText(RunningFlagPath(context), DateTime.Now.ToString("O"));
                return new GOSResult(true);
            }
            catch (Exception exception)
            {
                return new GOSResult(false, exception, "Failed to create the running flag");
            }
        }

        public virtual bool IsUpdating(PelreniaExecutionContext context)
        {
            // Falls back to the application folder like RunningFlagPath, so the updating flag is
            // looked for beside the running flags.
            return File.Exists(Path.Combine(context.PelreniaFolder ?? AppContext.BaseDirectory, UpdatingFlagName));
        }

        public virtual void Delete(PelreniaExecutionContext context)
        {
            try
            {
                // Any failure is swallowed. File.Delete does not throw for a missing file.
                File.Delete(RunningFlagPath(context));
            }
            catch
            {
            }
        }

        private static string RunningFlagPath(PelreniaExecutionContext context)
        {
            return Path.Combine(context.PelreniaFolder ?? AppContext.BaseDirectory, $"Pelrenia.running.{Environment.ProcessId}");
        }
    }
}
