/*
 * Finishes a run: it saves the interpreter's rewritten script over the source file, then
 * optionally runs a results pass and writes its text, then optionally exports charts. Process
 * stops at a failed results step. When charts or --code are asked for, the chart exporter's result
 * becomes the overall result.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using BaseLibrary;

    /// <summary>
    /// After a run without errors: writes the rewritten script back to the
    /// .sin file (unless -n), the results text (-r) with the errors of the results stage, and the charts (-c, --code).
    /// </summary>
    public class PelreniaPostInterpretProcessor
    {
        /// <summary>
        /// The interpreter mode that builds the results of the last run.
        /// </summary>
        public const char ResultsMode = 'R';

        private readonly PelreniaChartsExporter chartsExporter;
        private readonly TextWriter writer;

        public PelreniaPostInterpretProcessor()
            : this(new PelreniaChartsExporter(), Console.Out)
        {
        }

        public PelreniaPostInterpretProcessor(PelreniaChartsExporter chartsExporter, TextWriter writer)
        {
            this.chartsExporter = chartsExporter;
            this.writer = writer;
        }

        public virtual GOSResult Process(PelreniaExecutionContext context, IInterpreter interpreter)
        {
            var sinText = interpreter.GetSinText();
            // A null or empty script from the interpreter is not written, so the source file is
            // not replaced by nothing.
            if (!context.IsNoRewritePelrenia && !string.IsNullOrEmpty(sinText))
            {
                FileMethods.WriteTXT(context.FileFullPath, ref sinText);
            }

            if (context.IsWriteResult)
            {
                var resultsResult = this.WriteResults(context, interpreter);
                // A failed results step returns here, so no charts are exported after errors of
                // the results stage.
                if (!resultsResult.Success)
                {
                    return resultsResult;
                }
            }

            if (context.IsWriteCharts || context.IsCode)
            {
                return this.chartsExporter.Export(context, interpreter);
            }

            return new GOSResult(true);
        }

        private GOSResult WriteResults(PelreniaExecutionContext context, IInterpreter interpreter)
        {
            // Runs the interpreter a second time in mode R on the context's script text.
            // WriteErrors then reports that pass's errors and sets IsError if there are any.
            interpreter.ExecuteTaskAsync(ResultsMode, context.SinText).Wait();
            var errorsResult = new PelreniaInterpreterRunner(this.writer).WriteErrors(context, interpreter);
            var results = interpreter.GetResults();
            if (results == null)
            {
                this.writer.WriteLine("No results (nothing was refined against observed data)");
                // The errors result is returned even when there are no results, so errors of the
                // results pass still make Process fail.
                return errorsResult;
            }

            var resultsPath = context.ResolveOutputPath(" - Results.txt");
            var text = new Scribe().GetResultText(results);
            FileMethods.WriteTXT(resultsPath, ref text);
            this.writer.WriteLine("Results written in \"" + resultsPath + "\"");
            return errorsResult;
        }
    }
}
