namespace Pelrenia;

/// <summary>Task: Carry the chart payload to callers without depending on the parser class.</summary>
///
/// <remarks>Solution Strategy: Expose read-only X/Y/Yc/Yb/residual/label arrays through one small façade so downstream code can retain the chart shape.</remarks>
public sealed class PelreniaChartData
{
    /// <summary>
    /// The properties hold the caller's arrays by reference, so later changes to those arrays show
    /// through; use Snapshot for an independent copy.
    /// </summary>
    public double[][][] X { get; }
    public double[][][] Y { get; }
    public double[][][] Yc { get; }
    public double[][][] Yb { get; }
    public double[][][] Re { get; }
    public IReadOnlyList<string> Labels { get; }
    public bool ExperimentalChanged { get; }
    public double Chi2 { get; }

    /// <summary>
    /// chi2 defaults to NaN when it is not supplied.
    /// </summary>
    public PelreniaChartData(double[][][] x, double[][][] y, double[][][] yc, double[][][] yb, double[][][] re, IReadOnlyList<string>? labels = null, bool experimentalChanged = true, double chi2 = double.NaN)
    {
        // A null labels argument becomes an empty array, so Labels is never null.
        X = x; Y = y; Yc = yc; Yb = yb; Re = re; Labels = labels ?? Array.Empty<string>(); ExperimentalChanged = experimentalChanged; Chi2 = chi2;
    }
    /// <summary>Returns chart arrays positionally so callers can deconstruct the façade directly.</summary>
    public void Deconstruct(out double[][][] x, out double[][][] y, out double[][][] yc, out double[][][] yb, out double[][][] re)
    {
        // Labels, ExperimentalChanged and Chi2 are left out of the deconstruction.
        x = X; y = Y; yc = Yc; yb = Yb; re = Re;
    }
    /// <summary>Returns a copied façade whose jagged arrays are independent copies of the current ones.</summary>
    public PelreniaChartData Snapshot() => new(CloneJagged(X)!, CloneJagged(Y)!, CloneJagged(Yc)!, CloneJagged(Yb)!, CloneJagged(Re)!, Labels, ExperimentalChanged, Chi2);
    /// <summary>
    /// Copies down to each innermost double[]. Snapshot shares Labels with the source, since only
    /// the number arrays are copied.
    /// </summary>
    private static double[][][]? CloneJagged(double[][][]? source)
    {
        // A null source stays null, and Snapshot's ! passes that null through to the copy.
        if (source is null)
            return source;
        var clone = new double[source.Length][][];
        for (int i = 0; i < source.Length; i++)
        {
            var row = source[i];
            // Null rows and null inner arrays are kept as null at the same positions.
            if (row is null)
                clone[i] = null!;
            else
            {
                var cloneRow = new double[row.Length][];
                for (int j = 0; j < row.Length; j++)
                    cloneRow[j] = row[j] is null ? null! : (double[])row[j]!.Clone();
                clone[i] = cloneRow!;
            }
        }
        return clone;
    }
}

/// <summary>Task: Carry optional chart layer arrays such as phase, background, reflection, and white components.</summary>
///
/// <remarks>Solution Strategy: Represent each optional layer with its jagged array, labels, and an availability flag so callers can distinguish "computed and empty" from "not requested".</remarks>
public sealed class PelreniaOptionalChartData
{
    /// <summary>
    /// Each Includes flag is independent of its array: a true flag with a null or empty array means
    /// computed but empty, while false means not requested.
    /// </summary>
    public double[][][][]? Phases { get; }
    public string[][]? PhaseLabels { get; }
    public bool IncludesPhases { get; }
    public double[][][][]? Backgrounds { get; }
    public string[][]? BackgroundLabels { get; }
    public bool IncludesBackgrounds { get; }
    public double[][][][]? Reflections { get; }
    public int[][][][]? ReflectionMillers { get; }
    public string[][]? ReflectionLabels { get; }
    public bool IncludesReflections { get; }
    public double[][][][]? White { get; }
    public string[][]? WhiteLabels { get; }
    public bool IncludesWhite { get; }

    public PelreniaOptionalChartData(double[][][][]? phases = null, string[][]? phaseLabels = null, bool includesPhases = false,
        double[][][][]? backgrounds = null, string[][]? backgroundLabels = null, bool includesBackgrounds = false,
        double[][][][]? reflections = null, int[][][][]? reflectionMillers = null, string[][]? reflectionLabels = null, bool includesReflections = false,
        double[][][][]? white = null, string[][]? whiteLabels = null, bool includesWhite = false)
    {
        // Arrays are stored by reference without copying or validation.
        Phases = phases; PhaseLabels = phaseLabels; IncludesPhases = includesPhases;
        Backgrounds = backgrounds; BackgroundLabels = backgroundLabels; IncludesBackgrounds = includesBackgrounds;
        Reflections = reflections; ReflectionMillers = reflectionMillers; ReflectionLabels = reflectionLabels; IncludesReflections = includesReflections;
        White = white; WhiteLabels = whiteLabels; IncludesWhite = includesWhite;
    }

    /// <summary>
    /// Each factory fills exactly one layer and sets its flag true even for null arrays; the other
    /// layers stay null with their flags false.
    /// </summary>
    public static PelreniaOptionalChartData ForPhases(double[][][][]? phases, string[][]? labels) => new(phases: phases, phaseLabels: labels, includesPhases: true);
    public static PelreniaOptionalChartData ForBackgrounds(double[][][][]? backgrounds, string[][]? labels) => new(backgrounds: backgrounds, backgroundLabels: labels, includesBackgrounds: true);
    public static PelreniaOptionalChartData ForReflections(double[][][][]? reflections, int[][][][]? millers, string[][]? labels) => new(reflections: reflections, reflectionMillers: millers, reflectionLabels: labels, includesReflections: true);
    public static PelreniaOptionalChartData ForWhite(double[][][][]? white, string[][]? labels) => new(white: white, whiteLabels: labels, includesWhite: true);
}
