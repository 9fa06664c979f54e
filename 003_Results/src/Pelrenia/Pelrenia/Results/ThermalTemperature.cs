namespace Pelrenia.Results;

using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia;
using Pelrenia.Math;

/// <summary>
/// The statements the analysis warns about for the model itself, apart from the thermal flags of the cell.
/// </summary>
public static class TemperatureModelWarnings
{
    /// <summary>A refined temperature nothing depends on: the comparison cannot determine it.</summary>
    public const string UnusedRefinedTemperature =
        "WARNING: the Temperature of experimental \"{0}\" (line {1}) is refined, but nothing in the model depends on it, so the data cannot determine it. Use it in an expression (UisoDebye, a parametric cell) or fix it.";

    /// <summary>USystematic together with every per-atom U: their sums are fitted, not the parts.</summary>
    public const string USystematicCorrelatedWithEveryU =
        "WARNING: the USystematic of experimental \"{0}\" (line {1}) is refined together with the displacement parameter of every atom. With a single experimental only their sums are determined, so USystematic and the U values are fully correlated. Fix USystematic, fix one U, or refine USystematic against experimentals measured at different temperatures.";

    /// <summary>The static part of a U together with the rest of the same U: only their sum is fitted.</summary>
    public const string StaticPartCorrelatedWithThermalPart =
        "WARNING: the static part of U (UStatic or UStaticCorrelated) of {0} is refined together with the rest of the same U. With a single experimental only their sum is determined, so the split between static and thermal U is not. Fix one of the parts, or refine the static part against experimentals measured at different temperatures with a temperature-dependent thermal part (UisoDebye).";

    /// <summary>
    /// Whether a refined temperature is unidentifiable: nothing that depends on it is refined at the
    /// same time. One used by a parametric cell or UisoDebye is determined.
    /// </summary>
    public static bool IsUnidentifiable(IReadOnlyCollection<string> temperatureFitVariables, IReadOnlySet<string> usedElsewhere)
    {
        ArgumentNullException.ThrowIfNull(temperatureFitVariables);
        ArgumentNullException.ThrowIfNull(usedElsewhere);
        // An empty set of fit variables is never unidentifiable, because nothing is refined. One
        // shared variable is enough to count as determined.
        return temperatureFitVariables.Count > 0 && !temperatureFitVariables.Any(usedElsewhere.Contains);
    }

    /// <summary>
    /// Whether USystematic is refined together with every per-atom U of the same experimental. The sums are
    /// then fitted and not the parts.
    /// </summary>
    public static bool IsUSystematicCorrelated(int experimentalCount, bool uSystematicRefined,
        IReadOnlyCollection<bool> atomUFree)
    {
        ArgumentNullException.ThrowIfNull(atomUFree);
        // The count check matters because All is true on an empty list; without it, a cell with no
        // atoms would warn.
        return experimentalCount == 1 && uSystematicRefined && atomUFree.Count > 0 && atomUFree.All(free => free);
    }

    /// <summary>
    /// Whether the static part of a U is refined together with the rest of the same U in one experimental:
    /// one U is then fitted and not its parts, and the report says so.
    /// </summary>
    public static bool IsStaticPartCorrelated(int experimentalCount, IReadOnlyCollection<string> markerFit,
        IReadOnlyCollection<string> otherFit)
    {
        ArgumentNullException.ThrowIfNull(markerFit);
        ArgumentNullException.ThrowIfNull(otherFit);
        // Each of these checks applies only to a single experimental, since several at different
        // temperatures can separate the parts.
        return experimentalCount == 1 && markerFit.Count > 0 && otherFit.Count > 0;
    }
}

/// <summary>
/// The options of a thermal analysis: the temperature of the experiment, where it came from, and what of
/// the U is declared not to be vibration.
/// </summary>
public sealed record ThermalAnalysisOptions(
    double? TemperatureK,
    string TemperatureSource,
    AdpDecomposition? Decomposition)
{
    /// <summary>No temperature, no source and no decomposition.</summary>
    public static ThermalAnalysisOptions Default { get; } = new(null, string.Empty, null);
}

/// <summary>
/// The six independent values of a displacement tensor: the total, and its static and systematic parts.
/// </summary>
public sealed record AdpParts(double[] Total, double[] StaticRandom, double[] StaticCorrelated, double[] Systematic)
{
    /// <summary>Every U thermal: the total, with nothing declared static or systematic.</summary>
    public static AdpParts AllThermal(double[] total) =>
        new(total, new double[6], new double[6], new double[6]);

    /// <summary>Whatever is not declared static or systematic.</summary>
    public double[] Thermal =>
        [.. Enumerable.Range(0, 6).Select(i => Total[i] - StaticRandom[i] - StaticCorrelated[i] - Systematic[i])];
}

/// <summary>
/// What makes the U of a cell not vibration: the static parts of the sites and the systematic part common
/// to every atom.
/// </summary>
public sealed class AdpDecomposition
{
    /// <summary>The displacement common to every atom.</summary>
    public double USystematic { get; init; }

    /// <summary>An isotropic tensor: the same value on the diagonal, nothing off it.</summary>
    public static double[] Isotropic(double u) => [u, u, u, 0.0, 0.0, 0.0];

    /// <summary>Whether anything is declared static or systematic.</summary>
    public bool IsDeclared => StaticRandom.Count > 0 || StaticCorrelated.Count > 0 || USystematic != 0.0;

    /// <summary>The parts of the U of one site, converted from Cartesian components to the basis of the file.</summary>
    public AdpParts PartsFor(string label, double[] totalUcif, AdpFrame frame)
    {
        // A site absent from a dictionary contributes zeros. Stored values are Cartesian and must
        // go through the frame before they can be subtracted from the file's U.
        double[] Ucif(IReadOnlyDictionary<string, double[]> parts) => parts.TryGetValue(label, out double[]? value)
            ? frame.CartToUcif(AdpFrame.Symmetric(value))
            : new double[6];
        // The systematic part is a single number, turned into a tensor in the file's basis by the
        // frame.
        return new(totalUcif, Ucif(StaticRandom), Ucif(StaticCorrelated), frame.IsotropicUcif(USystematic));
    }

    /// <summary>Site label to the random static part, in Cartesian components.</summary>
    public IReadOnlyDictionary<string, double[]> StaticRandom { get; init; } = new Dictionary<string, double[]>();

    /// <summary>Same, for the part that correlates the sites as a rigid group.</summary>
    public IReadOnlyDictionary<string, double[]> StaticCorrelated { get; init; } = new Dictionary<string, double[]>();
}

/// <summary>
/// The tensor entering each calculation: the thermal part, the thermal part with the static correlated part,
/// or the total.
/// </summary>
public static class ThermalEffectiveU
{
    /// <param name="differentialFactor">
    /// Scales the thermal part in the differential calculation.
    /// </param>
    public static double[] For(ThermalCalculation calculation, AdpParts parts, double differentialFactor = double.NaN)
    {
        // Thermal builds a new array on each read, so it is taken once rather than six times in
        // the loop.
        double[] thermal = parts.Thermal;
        double[] effective = new double[6];
        for (int i = 0; i < 6; i++)
        {
            // Differential with the default factor yields NaN in every component, so callers of
            // that calculation must pass a factor. Any calculation not listed throws.
            effective[i] = calculation switch
            {
                ThermalCalculation.Distance => thermal[i] + parts.StaticCorrelated[i],
                ThermalCalculation.Differential => differentialFactor * thermal[i] + parts.StaticCorrelated[i],
                ThermalCalculation.Debye => thermal[i],
                ThermalCalculation.HirshfeldTotal => parts.Total[i],
                ThermalCalculation.HirshfeldSeparated => thermal[i] + parts.StaticCorrelated[i],
                _ => throw new System.ArgumentOutOfRangeException(nameof(calculation)),
            };
        }
        return effective;
    }
}

/// <summary>
/// What the thermal choices produce: the deltas, with the analysis, the bond contacts and the mixed groups.
/// </summary>
public sealed record ThermalContactDeltas(
    double[][] Delta,
    ResultsThermalAnalysis Analysis,
    IReadOnlyList<(int Central, int Neighbor)> BondContacts,
    IReadOnlyList<int[]> MixedGroups);
