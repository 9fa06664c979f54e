/*
 * Turns the interpreter's per-plot arrays into one PelreniaChartData per plot. Each one holds a
 * tab-separated table of x, y, yc, yb and re, plus, when emitJson is set, four JSON5-style arrays
 * of {x, y} points. All five inputs are indexed [plot][series][point] and must match the shape of
 * x. Each plot's series are flattened into one table and one array per quantity. In the JSON,
 * residuals are shifted down by an offset taken from the plot's data so they sit below the other
 * curves.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Builds TSV + JSON5 chart payloads from the interpreter chart arrays.
    /// Pure data shaping: no IO, no template loading.
    /// </summary>
    public class PelreniaChartsBuilder
    {
        public IReadOnlyList<PelreniaChartData> BuildCharts(
            double[][][] x,
            double[][][] y,
            double[][][] yc,
            double[][][] yb,
            double[][][] re,
            bool emitJson)
        {
            // Only x is null-checked. The other arrays are indexed by x's plot count and must be
            // at least as long.
            if (x == null || x.Length == 0)
            {
                return Array.Empty<PelreniaChartData>();
            }

            var result = new PelreniaChartData[x.Length];
            for (int plot = 0; plot < x.Length; plot++)
            {
                result[plot] = BuildSingle(
                    x[plot],
                    y[plot],
                    yc[plot],
                    yb[plot],
                    re[plot],
                    emitJson);
            }

            return result;
        }

        private static PelreniaChartData BuildSingle(
            double[][] x,
            double[][] y,
            double[][] yc,
            double[][] yb,
            double[][] re,
            bool emitJson)
        {
            var tsv = new StringBuilder();
            tsv.AppendLine("x\ty\tyc\tyb\tre");

            StringBuilder jsonExperimental = null;
            StringBuilder jsonCalculated = null;
            StringBuilder jsonBackground = null;
            StringBuilder jsonResidual = null;
            // Both bounds stay 0 when JSON is off, which gives a residualOffset of 0 that is then
            // not used.
            double reMax = 0;
            double ybMin = 0;

            if (emitJson)
            {
                // Compute the JSON y-axis offset before writing rows so the
                // residual chart can be vertically shifted below zero.
                (reMax, ybMin) = ComputeJsonBounds(y, yb, re);
                jsonExperimental = new StringBuilder("[");
                jsonCalculated = new StringBuilder("[");
                jsonBackground = new StringBuilder("[");
                jsonResidual = new StringBuilder("[");
            }

            // Example: reMax 2 and ybMin -1 give 1.1*2 - (-1) = 3.2. The largest residual, 2, is
            // then drawn at -1.2, just under the lowest y or yb value of -1 with a gap of
            // 0.1*reMax.
            var residualOffset = (1.1 * reMax) - ybMin;

            for (int serie = 0; serie < x.Length; serie++)
            {
                for (int point = 0; point < x[serie].Length; point++)
                {
                    AppendTsvLine(tsv, x[serie][point], y[serie][point], yc[serie][point], yb[serie][point], re[serie][point]);

                    if (emitJson)
                    {
                        // Only the last point of the last series omits the trailing ', ', so all
                        // series join into one array per quantity.
                        var isLast = serie == x.Length - 1 && point == x[serie].Length - 1;
                        AppendJsonPoint(jsonExperimental, x[serie][point], y[serie][point], isLast);
                        AppendJsonPoint(jsonCalculated, x[serie][point], yc[serie][point], isLast);
                        AppendJsonPoint(jsonBackground, x[serie][point], yb[serie][point], isLast);
                        AppendJsonPoint(jsonResidual, x[serie][point], re[serie][point] - residualOffset, isLast);
                    }
                }
            }

            var chart = new PelreniaChartData
            {
                Tsv = tsv.ToString()
            };

            if (emitJson)
            {
                jsonExperimental.Append(']');
                jsonCalculated.Append(']');
                jsonBackground.Append(']');
                jsonResidual.Append(']');
                chart.JsonExperimental = jsonExperimental.ToString();
                chart.JsonCalculated = jsonCalculated.ToString();
                chart.JsonBackground = jsonBackground.ToString();
                chart.JsonResidual = jsonResidual.ToString();
            }

            return chart;
        }

        /// <summary>
        /// Both bounds start at 0, so reMax is never negative and ybMin never positive. yc is
        /// ignored, and the loops follow y's lengths.
        /// </summary>
        private static (double reMax, double ybMin) ComputeJsonBounds(double[][] y, double[][] yb, double[][] re)
        {
            double reMax = 0;
            double ybMin = 0;
            // Despite its name, plot2 walks the series of a single plot.
            for (int plot2 = 0; plot2 < y.Length; plot2++)
            {
                for (int point2 = 0; point2 < y[plot2].Length; point2++)
                {
                    if (re[plot2][point2] > reMax)
                    {
                        reMax = re[plot2][point2];
                    }

                    if (y[plot2][point2] < ybMin)
                    {
                        ybMin = y[plot2][point2];
                    }

                    if (yb[plot2][point2] < ybMin)
                    {
                        ybMin = yb[plot2][point2];
                    }
                }
            }

            return (reMax, ybMin);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator on every locale. The first four
        /// columns use four fixed decimals, while the residual uses G4, four significant digits, so
        /// 0.000123456 becomes 0.0001235.
        /// </summary>
        private static void AppendTsvLine(StringBuilder builder, double x, double y, double yc, double yb, double re)
        {
            builder.Append(x.ToString("F4", CultureInfo.InvariantCulture)).Append('\t');
            builder.Append(y.ToString("F4", CultureInfo.InvariantCulture)).Append('\t');
            builder.Append(yc.ToString("F4", CultureInfo.InvariantCulture)).Append('\t');
            builder.Append(yb.ToString("F4", CultureInfo.InvariantCulture)).Append('\t');
            builder.AppendLine(re.ToString("G4", CultureInfo.InvariantCulture));
        }

        private static void AppendJsonPoint(StringBuilder builder, double x, double y, bool isLast)
        {
            // Keys are unquoted, which JSON5 allows and strict JSON does not.
            builder.Append("{x: ").Append(x.ToString("F4", CultureInfo.InvariantCulture))
                   .Append(", y: ").Append(y.ToString("F4", CultureInfo.InvariantCulture)).Append('}');
            if (!isLast)
            {
                builder.Append(", ");
            }
        }
    }
}
