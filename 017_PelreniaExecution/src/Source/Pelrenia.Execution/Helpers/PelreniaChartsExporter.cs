/*
 * Takes chart arrays from the interpreter, shapes them with PelreniaChartsBuilder and writes one
 * TSV file per plot into context.FolderPath. A JSON5 file per plot is added when context.IsCode is
 * set and a template was found; it is the template text with its ##exp, ##calc, ##back and ##res
 * markers replaced by the builder's arrays. Each file name is printed through the writer as it is
 * written, and any exception becomes a failed GOSResult.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using BaseLibrary;

    /// <summary>
    /// Writes the chart TSV and optional JSON5 chart bundle to the output
    /// folder. The JSON template is optional: when it is missing, only the
    /// TSV files are written.
    /// </summary>
    public class PelreniaChartsExporter
    {
        private readonly PelreniaChartsBuilder builder;
        private readonly TextWriter writer;

        public PelreniaChartsExporter()
            : this(new PelreniaChartsBuilder(), Console.Out)
        {
        }

        public PelreniaChartsExporter(PelreniaChartsBuilder builder, TextWriter writer)
        {
            this.builder = builder;
            this.writer = writer;
        }

        public virtual GOSResult Export(PelreniaExecutionContext context, IInterpreter interpreter)
        {
            try
            {
                this.writer.WriteLine("Get and write experimental and calculated datas in file(s):");

                var (x, y, yc, yb, re) = interpreter.GetChartData();
                // Missing data returns success, not an error, so the caller carries on without
                // charts.
                if (!HasUsableData(x))
                {
                    return new GOSResult(true, "No chart data available");
                }

                // IsCode also switches JSON generation on; without it the JSON strings stay null.
                var charts = this.builder.BuildCharts(x, y, yc, yb, re, context.IsCode);
                // The template is read even when IsCode is false; a null result only disables the
                // JSON5 files.
                var jsonTemplate = this.TryLoadTemplate(context);

                for (int i = 0; i < charts.Count; i++)
                {
                    // A single plot uses the bare file name, as in 'model - Chart.txt'; several
                    // plots are numbered from 1, as in 'model 2 - Chart.txt'.
                    var fileLabel = charts.Count == 1 ? context.FileName : $"{context.FileName} {i + 1}";
                    var tsvPath = Path.Combine(context.FolderPath, fileLabel + " - Chart.txt");
                    this.writer.WriteLine(new string(' ', 4) + fileLabel + " - Chart.txt");
                    var tsv = charts[i].Tsv;
                    FileMethods.WriteTXT(tsvPath, ref tsv);

                    if (context.IsCode && jsonTemplate != null)
                    {
                        var jsonPath = Path.Combine(context.FolderPath, fileLabel + " - Chart.chart.json5");
                        var json = jsonTemplate
                            .Replace("##exp", charts[i].JsonExperimental ?? string.Empty)
                            .Replace("##calc", charts[i].JsonCalculated ?? string.Empty)
                            .Replace("##back", charts[i].JsonBackground ?? string.Empty)
                            .Replace("##res", charts[i].JsonResidual ?? string.Empty);

                        this.writer.WriteLine(new string(' ', 4) + fileLabel + " - Chart.chart.json5");
                        FileMethods.WriteTXT(jsonPath, ref json);
                    }
                }

                return new GOSResult(true);
            }
            catch (Exception exception)
            {
                return new GOSResult(false, exception, "Failed to export charts");
            }
        }

        private static bool HasUsableData(double[][][] x)
        {
            // Only the first series of the first plot is checked; later plots or series may still
            // be empty.
            return x != null && x.Length > 0 && x[0] != null && x[0].Length > 0 && x[0][0] != null && x[0][0].Length > 0;
        }

        private string TryLoadTemplate(PelreniaExecutionContext context)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(context.PelreniaFolder))
                {
                    return null;
                }

                var templatePath = Path.Combine(context.PelreniaFolder, "templateChartJSON5.txt");
                if (!File.Exists(templatePath))
                {
                    return null;
                }

                // Blocks on the asynchronous read. Any failure yields null, like the missing
                // folder or file cases above.
                return FileMethods.ReadTXTAsync(templatePath).Result;
            }
            catch
            {
                return null;
            }
        }
    }
}
