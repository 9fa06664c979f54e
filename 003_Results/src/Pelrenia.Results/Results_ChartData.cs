/*
 * Builds sampled curves for a function chart and the settings a caller needs to drive it. A
 * selected choice option can replace the chart's function, number arguments, description, y-axis
 * label and markers; ResolveChoice decides which option applies, and each Get method falls back to
 * the chart's own value only when no option resolves. Evaluate calls TryGetXRange, which runs
 * ValidateArguments over the resolved argument list, then builds one shared x grid with SampleX
 * and turns it into a curve for each requested series with Curve. An invalid argument or an empty
 * range yields no curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Numbers;
using Pelrenia.Math;

namespace Pelrenia.Results;

/// <summary>One option of a named-series argument.</summary>
public sealed record ResultsChartSeriesOption(string Key, string ShortLabel, string LongLabel);

/// <summary>A named-series choice and the options it may select from.</summary>
public sealed class ResultsChartSeriesArgument
{
    public required string Label { get; init; }
    public required IReadOnlyList<ResultsChartSeriesOption> Options { get; init; }
    public required IReadOnlyList<string> DefaultSelection { get; init; }
    public required int MaxSelected { get; init; }
}

/// <summary>A vertical marker on a chart.</summary>
public sealed record ResultsChartMarker(double X, string Label);

/// <summary>One selectable choice for a multi-choice chart.</summary>
public sealed class ResultsChartChoiceOption
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string UnavailableReason { get; init; }
    /// <summary>
    /// Any non-null reason makes ResolveChoice skip this option when it is asked for by key.
    /// </summary>
    public bool IsAvailable => UnavailableReason == null;
    /// <summary>
    /// When null, Evaluate uses the function given to the chart's constructor.
    /// </summary>
    public Func<double, object, IReadOnlyList<object>, double> Function { get; init; }
    /// <summary>
    /// Because this defaults to empty rather than null, a resolved option never falls back to the
    /// chart's Description; the same holds for YAxisLabel, NumberArguments and Markers.
    /// </summary>
    public string Description { get; init; } = string.Empty;
    public string YAxisLabel { get; init; } = string.Empty;
    public IReadOnlyList<ResultsChartNumberArgument> NumberArguments { get; init; } =
        Array.Empty<ResultsChartNumberArgument>();
    public IReadOnlyList<ResultsChartMarker> Markers { get; init; } =
        Array.Empty<ResultsChartMarker>();
}

/// <summary>A mutually exclusive choice a chart offers above its own arguments.</summary>
public sealed class ResultsChartChoiceArgument
{
    public required string Label { get; init; }
    public required IReadOnlyList<ResultsChartChoiceOption> Options { get; init; }
    /// <summary>Key of the option used when the requested key is missing or unavailable.</summary>
    public required string DefaultKey { get; init; }
}

/// <summary>One sampled curve, non-finite points removed.</summary>
public sealed record ResultsChartCurve(string Key, string Name, double[] X, double[] Y);

/// <summary>
/// Function-evaluation chart result.
///
/// Each curve is sampled as:
///   double y = Function(x, seriesKey, numbers);
///
/// Without a series argument one curve is produced. With a series argument, one curve is produced for
/// each requested key found in SeriesArgument.Options, in the options' declared order.
/// Non-finite y values are left out of the curves.
/// </summary>
public class ResultsChartData : IResults
{
    /// <summary>
    /// Used when no choice resolves or the resolved option has no Function.
    /// </summary>
    private readonly Func<double, object, IReadOnlyList<object>, double> _function;

    public string Label { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string XAxisLabel { get; init; } = string.Empty;
    public string YAxisLabel { get; init; } = string.Empty;
    public IReadOnlyList<ResultsChartNumberArgument> NumberArguments { get; init; } =
        Array.Empty<ResultsChartNumberArgument>();

    public IReadOnlyList<ResultsChartMarker> Markers { get; init; } = Array.Empty<ResultsChartMarker>();

    /// <summary>Index of the number argument giving the x start; -1 when XStartFixed is used.</summary>
    public int XStartArgument { get; init; } = -1;

    /// <summary>Index of the number argument giving the x end; -1 when XEndFixed is used.</summary>
    public int XEndArgument { get; init; } = -1;

    /// <summary>Number of x samples per curve, endpoints included.</summary>
    public int PointCount { get; init; } = 200;

    public ResultsChartData(Func<double, object, IReadOnlyList<object>, double> function)
    {
        _function = function ?? throw new ArgumentNullException(nameof(function));
    }

    public ResultsChartSeriesArgument SeriesArgument { get; init; }
    public ResultsChartChoiceArgument ChoiceArgument { get; init; }
    public SizeDistributionChartInfo SizeDistribution { get; init; }

    /// <summary>
    /// Returns the requested option only if it exists and is available; otherwise it returns the
    /// option keyed by DefaultKey even if that one is unavailable. It returns null when there is no
    /// ChoiceArgument or no option matches DefaultKey.
    /// </summary>
    public ResultsChartChoiceOption ResolveChoice(string choiceKey)
    {
        if (ChoiceArgument == null) return null;
        return ChoiceArgument.Options.FirstOrDefault(o => o.Key == choiceKey && o.IsAvailable) ??
               ChoiceArgument.Options.FirstOrDefault(o => o.Key == ChoiceArgument.DefaultKey);
    }

    public IReadOnlyList<ResultsChartNumberArgument> GetNumberArguments(string choiceKey = null)
    {
        // A resolved option's list replaces the chart's list entirely; the two are never merged.
        return ResolveChoice(choiceKey)?.NumberArguments ?? NumberArguments;
    }

    public string GetDescription(string choiceKey)
    {
        return ResolveChoice(choiceKey)?.Description ?? Description;
    }

    public string GetYAxisLabel(string choiceKey)
    {
        return ResolveChoice(choiceKey)?.YAxisLabel ?? YAxisLabel;
    }

    /// <summary>Markers of the selected choice, or the chart's own markers when it has no choice.</summary>
    public IReadOnlyList<ResultsChartMarker> GetMarkers(string choiceKey)
    {
        return ResolveChoice(choiceKey)?.Markers ?? Markers;
    }

    /// <summary>x bounds used when no number argument provides them.</summary>
    public double XStartFixed { get; init; }
    public double XEndFixed { get; init; }
    public ChartXSpacing XSpacing { get; init; }

    public object[] CreateDefaultArguments(string choiceKey = null)
    {
        // Gives one value per number argument, in the same order that ValidateArguments and
        // Evaluate index them.
        return GetNumberArguments(choiceKey).Select(a => (object)a.Default).ToArray();
    }

    /// <summary>Per-argument error messages; null for each valid one.</summary>
    public string[] ValidateArguments(IReadOnlyList<object> arguments, string choiceKey = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        IReadOnlyList<ResultsChartNumberArgument> numbers = GetNumberArguments(choiceKey);
        string[] errors = new string[numbers.Count];
        double[] values = new double[numbers.Count];
        for (int i = 0; i < numbers.Count; i++)
        {
            // Missing trailing arguments are validated as null; arguments beyond the list are
            // ignored.
            object value = i < arguments.Count ? arguments[i] : null;
            numbers[i].TryValidate(value, out values[i], out errors[i]);
        }

        // The range is compared only when both bounds passed their own checks, so a bad bound is
        // never reported twice.
        bool startOk = XStartArgument < 0 || errors[XStartArgument] == null;
        bool endOk = XEndArgument < 0 || errors[XEndArgument] == null;
        if (startOk && endOk)
        {
            double start = XStartArgument < 0 ? XStartFixed : values[XStartArgument];
            double end = XEndArgument < 0 ? XEndFixed : values[XEndArgument];
            // The negated comparison also catches NaN bounds.
            if (!(start < end))
            {
                // A fixed bound is named by its formatted value and an argument by its label. The
                // message goes on the end argument if there is one, else on the start argument;
                // with both bounds fixed nothing is recorded here.
                string startLabel = XStartArgument < 0
                    ? ResultsChartNumberArgument.Format(XStartFixed)
                    : numbers[XStartArgument].Label;
                string endLabel = XEndArgument < 0
                    ? ResultsChartNumberArgument.Format(XEndFixed)
                    : numbers[XEndArgument].Label;
                if (XEndArgument >= 0) errors[XEndArgument] = endLabel + " must be greater than " + startLabel + ".";
                else if (XStartArgument >= 0) errors[XStartArgument] = startLabel + " must be less than " + endLabel + ".";
            }
        }

        return errors;
    }

    public bool TryGetXRange(
        IReadOnlyList<object> arguments,
        out double start,
        out double end,
        out string error,
        string choiceKey = null)
    {
        start = double.NaN;
        end = double.NaN;
        string[] errors = ValidateArguments(arguments, choiceKey);
        // Only the first error in argument order is reported.
        error = errors.FirstOrDefault(e => e != null);
        if (error != null) return false;
        // Re-reads the raw arguments rather than the validated values; a value that cannot be
        // converted becomes NaN.
        start = XStartArgument < 0 ? XStartFixed : ToDouble(arguments[XStartArgument]);
        end = XEndArgument < 0 ? XEndFixed : ToDouble(arguments[XEndArgument]);
        // Catches the case where both bounds are fixed, which ValidateArguments leaves without an
        // error.
        if (!(start < end))
        {
            error = "The chart range is empty.";
            return false;
        }

        return true;
    }

    public IReadOnlyList<ResultsChartCurve> Evaluate(
        IReadOnlyList<object> arguments,
        IEnumerable<string> keys,
        string choiceKey = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // The range error is discarded, so an invalid range produces an empty list rather than an
        // exception.
        if (!TryGetXRange(arguments, out double start, out double end, out _, choiceKey))
            return Array.Empty<ResultsChartCurve>();

        Func<double, object, IReadOnlyList<object>, double> function =
            ResolveChoice(choiceKey)?.Function ?? _function;

        // All curves share this grid, so every series is sampled at the same x values before
        // non-finite points are dropped.
        double[] x = SampleX(start, end, PointCount, XSpacing);
        if (SeriesArgument == null)
            return new[] { Curve(function, null, Label, x, arguments) };

        // A null key set counts as no keys, and matching is ordinal. Duplicates collapse, unknown
        // keys are ignored, and output order follows Options rather than keys.
        HashSet<string> requested = new HashSet<string>(keys ?? Array.Empty<string>(), StringComparer.Ordinal);
        List<ResultsChartCurve> curves = new List<ResultsChartCurve>();
        foreach (ResultsChartSeriesOption option in SeriesArgument.Options)
        {
            if (requested.Contains(option.Key))
                curves.Add(Curve(function, option.Key, option.ShortLabel, x, arguments));
        }

        return curves;
    }

    public static double[] SampleX(double start, double end, int count, ChartXSpacing spacing)
    {
        if (count < 2) throw new ArgumentOutOfRangeException(nameof(count), "At least two points are needed.");
        if (!(start < end) || !double.IsFinite(start) || !double.IsFinite(end))
            throw new ArgumentOutOfRangeException(nameof(end), "The range must be finite and start < end.");
        double[] x = new double[count];
        switch (spacing)
        {
            case ChartXSpacing.Linear:
                // For example, start 0, end 10 and count 5 give a step of 2.5 and the points 0,
                // 2.5, 5, 7.5, 10.
                double step = (end - start) / (count - 1);
                for (int i = 0; i < count; i++) x[i] = start + i * step;
                break;
            // Any spacing other than Linear is treated as logarithmic.
            default:
                // With a positive start the whole grid is geometric; for example, 1 to 100 with
                // count 3 gives 1, 10, 100.
                if (start > 0) FillLog(x, 0, start, end);
                else if (end > 0)
                {
                    // A logarithmic axis cannot reach zero or below: keep start as the first point
                    // and ramp logarithmically from three decades below the end.
                    x[0] = start;
                    // For example, start 0, end 10 and count 4 give 0, then a geometric ramp 0.01,
                    // about 0.316, 10. Since start is at most zero, the grid stays increasing.
                    FillLog(x, 1, end / 1000.0, end);
                }
                else throw new ArgumentOutOfRangeException(nameof(end), "A logarithmic range needs a positive end.");
                break;
        }

        // Step multiplication and Exp can miss the bounds slightly, so the ends are pinned to the
        // exact inputs.
        x[0] = start; // Remove roundoff drift.
        x[count - 1] = end;
        return x;
    }

    private static void FillLog(double[] x, int from, double low, double high)
    {
        // Fills x from index from to the end with a geometric ramp from low to high; a single slot
        // gets high.
        int n = x.Length - from;
        if (n == 1)
        {
            x[from] = high;
            return;
        }

        // System.Math is written in full because inside this namespace Math would resolve to the
        // Pelrenia.Math namespace.
        double logLow = System.Math.Log(low);
        double step = (System.Math.Log(high) - logLow) / (n - 1);
        for (int i = 0; i < n; i++) x[from + i] = System.Math.Exp(logLow + i * step);
        // Pins both ends against Exp roundoff.
        x[from] = low;
        x[x.Length - 1] = high;
    }

    private static ResultsChartCurve Curve(
        Func<double, object, IReadOnlyList<object>, double> function,
        string key,
        string name,
        double[] x,
        IReadOnlyList<object> arguments)
    {
        // X and Y are filtered together so they stay paired and of equal length; a curve can end
        // up empty.
        List<double> cleanX = new List<double>(x.Length);
        List<double> cleanY = new List<double>(x.Length);
        foreach (double v in x)
        {
            double y = function(v, key, arguments);
            if (double.IsFinite(y))
            {
                cleanX.Add(v);
                cleanY.Add(y);
            }
        }

        return new ResultsChartCurve(key, name, cleanX.ToArray(), cleanY.ToArray());
    }

    private static double ToDouble(object value)
    {
        // Returning NaN makes the start < end check in TryGetXRange fail.
        return Results3DData.TryArgumentToDouble(value, out double number) ? number : double.NaN;
    }
}
