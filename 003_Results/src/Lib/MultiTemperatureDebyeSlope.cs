namespace Pelrenia.Results;

using System.Globalization;

/// <summary>Display texts for the source of a measurement temperature.</summary>
public static class MeasurementTemperatureSourceText
{
    public const string ResultsField = "results field";
    public const string Inscription = "inscription";

    /// <summary>The display text of a source; empty where no source is named.</summary>
    public static string ToText(this MeasurementTemperatureSource source) => source switch
    {
        MeasurementTemperatureSource.ResultsField => ResultsField,
        MeasurementTemperatureSource.Inscription => Inscription,
        _ => string.Empty,
    };

    /// <summary>Describes the measurement temperature of an Experimental, with its esd and source.</summary>
    public static string Describe(this ResultsExperimental experimental)
    {
        ArgumentNullException.ThrowIfNull(experimental);
        if (experimental.MeasurementTemperatureK is not { } kelvin)
            return "not given";

        var esd = experimental.MeasurementTemperatureEsd;
        // Without a finite positive esd, or when NumberESD yields no text, the value is shown
        // plainly; for example, 100.456 gives "100.46".
        var text = !double.IsFinite(esd) || !(esd > 0.0)
            ? kelvin.ToString("0.##", CultureInfo.InvariantCulture)
            : new BaseLibrary.Numbers.NumberESD(kelvin, esd).NumberText
              ?? kelvin.ToString("0.##", CultureInfo.InvariantCulture);
        return text + " K (" + experimental.MeasurementTemperatureSource.ToText() + ")";
    }
}

/// <summary>Reported by the applier: which analyses were recomputed in this run and which only on
/// the next one.</summary>
public sealed record MeasurementTemperatureReport(
    IReadOnlyList<string> Recomputed,
    IReadOnlyList<string> RecomputedOnNextRun)
{
    /// <summary>The columns whose displayed value follows the measurement temperature.</summary>
    public static IReadOnlyList<string> TemperatureDependentColumns { get; } =
    [
        "differential distance",
        "differential bond valence sum",
        "differential GII",
        "apparent Debye temperature",
        "Uiso plausibility range",
    ];
}

/// <summary>
/// Propagates the measurement temperature of the measured intensities through the thermal
/// analyses of a RESULTS file.
/// 1. Each Experimental without an inscribed temperature takes its temperature from the given
///    map, or becomes Not given.
/// 2. Each analysis whose temperature or source differs is recomputed with that temperature and
///    stored in ResultsCell.Thermal.
/// 3. An analysis without input left gets a note requesting recomputation on next run.
/// 4. A cell shared by several Experimentals is computed once, with the temperature of the first
///    of them; a differing temperature of the others is noted.
/// </summary>
public sealed class MeasurementTemperatureApplier : IMeasurementTemperatureApplier
{
    /// <summary>The note that marks an analysis that could not be recomputed in this run.</summary>
    public const string RecomputedOnNextRunNote =
        "Measurement temperature changed to {0}: " +
        "these values were computed with the previous temperature and are recomputed on next run.";

    /// <summary>The note when Experimentals with different temperatures share a cell:
    /// the analysis uses the temperature of the first of them.</summary>
    public const string SharedCellNote =
        "This cell is shared by Experimentals with different measurement temperatures: " +
        "the analysis uses {0} ({1}).";

    private readonly IThermalBondAnalyzer analyzer;
    private readonly IMultiTemperatureThermalAnalyzer multiTemperature;

    /// <summary>Creates an applier using the given analyzers; defaults are the standard ones.</summary>
    public MeasurementTemperatureApplier(
        IThermalBondAnalyzer? analyzer = null,
        IMultiTemperatureThermalAnalyzer? multiTemperature = null)
    {
        this.analyzer = analyzer ?? new ThermalBondAnalyzer();
        this.multiTemperature = multiTemperature ?? new MultiTemperatureThermalAnalyzer();
    }

    /// <summary>
    /// Applies the measurement temperatures to all cells of the RESULTS content and recomputes
    /// the multi-temperature models of files that carry measurements at more than one
    /// temperature (work maps each Experimental label to its temperature, NaN where missing).
    /// </summary>
    /// <param name="results">The parsed content; modified in place.</param>
    /// <param name="work">Temperature per Experimental label.</param>
    public MeasurementTemperatureReport Apply(ResultsMain results, IReadOnlyDictionary<string, double> work)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(work);

        var recomputed = new List<string>();
        var onNextRun = new List<string>();
        // Cells are keyed by object identity, so the same cell reached through several phases or
        // Experimentals is computed only once.
        var grouped = new Dictionary<ResultsCell, (double? Temperature, string Label)>(ReferenceEqualityComparer.Instance);

        // Inscription temperatures are explicit and outrank the given ones; the remaining
        // Experimentals take the temperature from work or become Not given.
        foreach (var experimental in results.Experimentals ?? new System.Collections.ObjectModel.ObservableCollection<ResultsExperimental>())
        {
            if (experimental == null) continue;
            var label = experimental.Label ?? string.Empty;
            if (experimental.MeasurementTemperatureSource != MeasurementTemperatureSource.Inscription)
            {
                // The work value is stored as the kelvin temperature unchanged; a missing label,
                // NaN, infinity, zero or a negative value leaves the Experimental Not given.
                if (work.TryGetValue(label, out var celsius) && double.IsFinite(celsius) && celsius > 0.0)
                {
                    experimental.MeasurementTemperatureK = celsius;
                    experimental.MeasurementTemperatureSource = MeasurementTemperatureSource.ResultsField;
                }
                else
                {
                    experimental.MeasurementTemperatureK = null;
                    experimental.MeasurementTemperatureSource = MeasurementTemperatureSource.NotGiven;
                }

                // Only inscribed temperatures carry an esd, so this clears any earlier one;
                // Describe and AddTemperatureEsd then add no uncertainty.
                experimental.MeasurementTemperatureEsd = double.NaN;
            }

            var temperature = experimental.MeasurementTemperatureK;
            // The source is empty when no temperature is known, so a Not given cell matches an
            // analysis stored with an empty source and is skipped.
            var source = temperature.HasValue
                ? experimental.MeasurementTemperatureSource.ToText()
                : string.Empty;
            foreach (var phase in experimental.Phases ?? new List<ResultsPhase>())
            {
                var cell = phase?.Cell;
                if (cell == null || cell.Thermal == null) continue;

                var phaseFile = label + "/" + (phase!.Label ?? string.Empty);
                // The first Experimental to reach a cell fixes its temperature; later ones only
                // note a difference and never trigger a recomputation.
                if (grouped.TryGetValue(cell, out var seen))
                {
                    if (seen.Temperature != temperature)
                        AddNote(cell.Thermal, string.Format(CultureInfo.InvariantCulture,
                            SharedCellNote, KelvinText(seen.Temperature), seen.Label));
                    continue;
                }

                grouped[cell] = (temperature, label);
                // An analysis is reused only when both temperature and source match; the same
                // kelvin from a different source is still recomputed.
                if (cell.Thermal.TemperatureK == temperature && cell.Thermal.TemperatureSource == source)
                    continue; // already computed with this temperature

                if (cell.ThermalInput is { } input)
                {
                    var fresh = analyzer.Analyze(input,
                        new ThermalAnalysisOptions(temperature, source, input.Decomposition));
                    // A fresh analysis is robust-corrected as well.
                    foreach (var quantity in fresh.AllQuantities())
                        quantity.EsdCorrected = ResultsRobustEsdApplier.Corrected(
                            quantity.Esd, quantity.EsdCorrected);

                    // This runs after the robust correction, so the temperature term is added in
                    // quadrature to the already corrected esd.
                    AddTemperatureEsd(fresh, input, experimental, temperature, source);
                    cell.Thermal = fresh;
                    recomputed.Add(phaseFile);
                }
                else
                {
                    // No input left: request recomputation on next run.
                    AddNote(cell.Thermal, string.Format(CultureInfo.InvariantCulture,
                        RecomputedOnNextRunNote, KelvinText(temperature)));
                    onNextRun.Add(phaseFile);
                }
            }
        }

        // The models are rebuilt from scratch only after every Experimental has its final
        // temperature, so this must stay after the loop.
        results.MultiTemperature.Clear();
        results.MultiTemperature.AddRange(multiTemperature.Analyze(results));
        return new MeasurementTemperatureReport(recomputed, onNextRun);
    }

    /// <summary>Adds the contribution of an inscribed temperature esd to the esd of every quantity
    /// of a freshly computed analysis, taken as the change on recomputing at T + σ. The
    /// esdCorrected values use the change at T + corrected σ where that differs from σ.</summary>
    private void AddTemperatureEsd(ResultsThermalAnalysis fresh, ResultsThermalInput input,
        ResultsExperimental experimental, double? t, string source)
    {
        if (t is not { } temperature || experimental.MeasurementTemperatureSource != MeasurementTemperatureSource.Inscription)
            return;
        var esd = experimental.MeasurementTemperatureEsd;
        if (!double.IsFinite(esd) || !(esd > 0.0)) return;
        var esdCorrected = experimental.MeasurementTemperatureEsdCorrected;

        // Shift pairs quantities by position, so the analyzer must return them in the same order
        // on every call.
        var reference = fresh.AllQuantities().ToList();
        var shifted = Shift(input, temperature + esd, source, reference);
        // Without a usable corrected esd, or one equal to esd, the shift at T + esd is reused and
        // no third analysis is run.
        var correctedShifted = double.IsFinite(esdCorrected) && esdCorrected > 0.0 && esdCorrected != esd
            ? Shift(input, temperature + esdCorrected, source, reference)
            : shifted;
        for (var i = 0; i < reference.Count; i++)
        {
            var quantity = reference[i];
            // A zero, NaN or infinite shift adds nothing; if the shifted analysis returned a
            // different count, every entry is NaN and nothing changes.
            if (!double.IsFinite(shifted[i]) || shifted[i] == 0.0) continue;
            // For example, esd 0.3 with a shift of 0.4 gives 0.5; an esd that is not finite is
            // replaced by the size of the shift.
            quantity.Esd = double.IsFinite(quantity.Esd)
                ? System.Math.Sqrt(quantity.Esd * quantity.Esd + shifted[i] * shifted[i])
                : System.Math.Abs(shifted[i]);
            // EsdCorrected grows only where it is already a finite positive value.
            if (double.IsFinite(quantity.EsdCorrected) && quantity.EsdCorrected > 0.0
                && double.IsFinite(correctedShifted[i]))
                quantity.EsdCorrected = System.Math.Sqrt(
                    quantity.EsdCorrected * quantity.EsdCorrected
                    + correctedShifted[i] * correctedShifted[i]);
        }
    }

    private double[] Shift(ResultsThermalInput input, double shifted, string source,
        List<ThermalQuantity> reference)
    {
        var fresh = analyzer.Analyze(input,
            new ThermalAnalysisOptions(shifted, source, input.Decomposition)).AllQuantities().ToList();
        var shift = new double[reference.Count];
        for (var i = 0; i < shift.Length; i++)
            shift[i] = fresh.Count == reference.Count
                ? fresh[i].Value - reference[i].Value
                : double.NaN;
        return shift;
    }

    private static void AddNote(ResultsThermalAnalysis thermal, string note)
    {
        // Notes are not repeated, so runs that keep the same temperature do not pile up copies.
        if (!thermal.Notes.Contains(note))
            thermal.Notes.Add(note);
    }

    /// <summary>
    /// For example, 293.15 gives "293.15 K", and null gives "not given".
    /// </summary>
    private static string KelvinText(double? kelvin) =>
        kelvin is { } value ? value.ToString("G", CultureInfo.InvariantCulture) + " K" : "not given";
}
