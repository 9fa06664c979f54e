/*
 * Maps the running operating system to a numeric code in the context's Os property. It checks
 * Windows, then Linux, then macOS, and reports failure for any other system.
 */
namespace Pelrenia.Execution.Helpers
{
    using System.Runtime.InteropServices;
    using BaseLibrary;

    /// <summary>
    /// Sets the operating system of the run in the execution context:
    /// 0 Windows, 1 Linux, 2 macOS.
    /// </summary>
    public class PelreniaPlatformDetector
    {
        public virtual GOSResult Detect(PelreniaExecutionContext context)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                context.Os = 0;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                context.Os = 1;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                context.Os = 2;
            }
            else
            {
                // Os keeps whatever value it had before. The message carries the runtime's own
                // description of the system.
                return new GOSResult(false, "Unsupported operating system: " + RuntimeInformation.OSDescription);
            }

            return new GOSResult(true);
        }
    }
}
