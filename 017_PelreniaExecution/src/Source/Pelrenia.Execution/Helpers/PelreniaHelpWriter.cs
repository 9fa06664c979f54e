/*
 * Prints a fixed usage text to a text writer: the commands, the mode taken as the second argument,
 * and the options. The writer is the console unless another one is given.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;

    /// <summary>
    /// Prints the usage of every command and option that
    /// <see cref="PelreniaArgumentsParser"/> accepts.
    /// </summary>
    public class PelreniaHelpWriter
    {
        /// <summary>
        /// Set once by a constructor and not checked for null, so a null writer fails only when
        /// WriteHelp runs.
        /// </summary>
        private readonly TextWriter writer;

        /// <summary>
        /// Writes to standard output.
        /// </summary>
        public PelreniaHelpWriter()
            : this(Console.Out)
        {
        }

        /// <summary>
        /// Lets a caller capture the help text, for example in a StringWriter.
        /// </summary>
        public PelreniaHelpWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        public virtual void WriteHelp()
        {
            // In a raw string literal, the indentation in front of the closing quotes is removed
            // from every line, so the usage starts at column zero and its inner column alignment
            // is kept.
            this.writer.WriteLine(
                """
                Usage:
                  Pelrenia <file>.sin [mode] [options]   interpret the Pelrenia script <file>.sin
                  Pelrenia -h | --help                   show this help
                  Pelrenia -v | --version                show the version
                  Pelrenia -t | --test                   run the bundled test (Test/test.sin) in marathon mode, with results and charts
                  Pelrenia -u | --update [--code]        update Pelrenia (--code: called by the code editor extension)
                  Pelrenia -m | --manual                 open the manual

                Mode (second argument):
                  -I, --interpret   calculate once, no refinement (default)
                  -S, --step        one refinement cycle
                  -W, --walk        the cycles of the Calculation paragraph
                  -M, --marathon    refine until convergence (at most 64 cycles)

                Options:
                  -r, --results     write the results to "<file> - Results.txt"
                  -c, --charts      write the charts to "<file> - Chart.txt"
                  --code            also write the charts as JSON5 ("<file> - Chart.chart.json5")
                  -f, --format      adjust the formatting (indentation, spacing) of the script
                  -n, --norewrite   do not write the updated script back to <file>.sin
                  -z, --all         -r -c -f, and rewrite the script

                Errors of a run are written to "<file> - Errors.txt".
                """);
        }
    }
}
