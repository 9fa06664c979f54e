/*
 * Display-ready results of a thermal analysis, each number held as a ThermalQuantity that pairs a
 * value with its ESD, corrected ESD and format string and turns them into a NumberESD for output.
 * ResultsThermalAnalysis gathers rigid groups, bonds and sites plus two global GII values.
 * AllQuantities walks all of them in one fixed order, so every displayed number can be reached in
 * a single pass. The other classes are plain holders whose NaN, empty or null defaults mark values
 * that were never set.
 */
using System.Collections.Generic;
using BaseLibrary.Numbers;

namespace Pelrenia.Results;

/// <summary>A number as it is displayed, with its ESD and the sample standard deviation.</summary>
public sealed class ThermalQuantity
{
    /// <summary>
    /// NaN, not zero, is the unset marker, so an absent value cannot be mistaken for a real 0.
    /// </summary>
    public double Value { get; set; } = double.NaN;
    public double Esd { get; set; } = double.NaN;
    /// <summary>
    /// Handed to NumberESD as its ESDCorrected, alongside the plain Esd.
    /// </summary>
    public double EsdCorrected { get; set; } = double.NaN;
    /// <summary>
    /// Init-only, so the format is fixed when the quantity is created, for example F5 for Hirshfeld
    /// deltas and F0 for Debye temperatures.
    /// </summary>
    public string Format { get; init; } = "F4";

    /// <summary>
    /// A new NumberESD is built on every read, so it always reflects the current Value, Esd and
    /// EsdCorrected.
    /// </summary>
    public NumberESD NumberESD => new(Value, Esd, Format, null) { ESDCorrected = EsdCorrected };

    /// <summary>
    /// Sets only the value and format; Esd and EsdCorrected stay NaN.
    /// </summary>
    public static ThermalQuantity Of(double value, string format = "F4")
    {
        return new ThermalQuantity { Value = value, Format = format };
    }

    /// <summary>
    /// Formatting is left entirely to NumberESD.
    /// </summary>
    public override string ToString()
    {
        return NumberESD.ToString();
    }
}

/// <summary>
/// The analysis done in Pelrenia.Math, flattened into lists of
/// <see cref="ThermalQuantity"/> for the results tree.
/// </summary>
public sealed class ResultsThermalAnalysis
{
    /// <summary>What the interpretation of the distances is read as.</summary>
    public static IReadOnlyList<string> Explanation { get; } =
    [
        "d corrected: the distance between the mean atom positions, corrected for thermal motion. Models: Riding, the lighter atom rides on the heavier (Busing & Levy 1964); IsotropicLibration, a rigid group with T = t·I and L = l·I, d·(1 + l); Tls, a rigid-body fit (Schomaker & Trueblood 1968) with the Cruickshank correction.",
        "A rigid group is a cation whose Pauling bond strength (nox/CN) reaches 1 v.u. (SiO4, PO4, CO3). Every bond of a group also shows the riding correction: the spread between the two is the model uncertainty.",
        "Hirshfeld Δ: the difference between the mean-square displacements of the two atoms along the bond. Two strongly bonded atoms should agree within the tolerance (Hirshfeld 1976).",
        "d differential: the distance corrected only for the thermal motion beyond that at 295 K (U scaled by 1 - U_D(295 K)/U_D(T), Debye model with the apparent Debye temperature of each site), comparable with the room-temperature distances the R0 were fitted on. It needs the measurement temperature.",
        "BVS corrected uses the corrected distances. The R0 were fitted on uncorrected distances at about 295 K, so the corrected sum reads a few percent high even at room temperature: compare the differential sum with the nox."
    ];

    public string TemperatureSource { get; set; } = string.Empty;
    public List<ResultsRigidGroup> Groups { get; } = [];
    public List<ResultsThermalBond> Bonds { get; } = [];
    public List<ResultsThermalSite> Sites { get; } = [];
    public ThermalQuantity GiiCorrected { get; set; } = new();
    public ThermalQuantity GiiDifferential { get; set; } = new();
    /// <summary>
    /// Nullable, unlike the NaN-defaulted doubles, so a missing temperature is null.
    /// </summary>
    public double? TemperatureK { get; set; }
    public bool HasDecomposition { get; set; }
    public List<string> Notes { get; } = [];

    /// <summary>All displayed quantities.</summary>
    public IEnumerable<ThermalQuantity> AllQuantities()
    {
        // A lazy iterator: lists are read during enumeration, so changing Groups, Bonds or Sites
        // mid-loop makes List<T> throw. Example: one group with empty T, L and S, two bonds and
        // one site gives 2 + 12 + 3 + 2 = 19 quantities.
        foreach (var group in Groups)
        {
            yield return group.LibrationT;
            yield return group.LibrationL;
            foreach (var q in group.T) yield return q;
            foreach (var q in group.L) yield return q;
            foreach (var q in group.S) yield return q;
        }

        // Each bond yields exactly six quantities in this order.
        foreach (var bond in Bonds)
        {
            yield return bond.Distance;
            yield return bond.Corrected;
            yield return bond.RidingCorrected;
            yield return bond.CorrectedDifferential;
            yield return bond.HirshfeldDelta;
            yield return bond.HirshfeldDeltaSeparated;
        }

        // Each site yields three quantities; a mixed site still counts once.
        foreach (var site in Sites)
        {
            yield return site.BondValenceSumCorrected;
            yield return site.BondValenceSumDifferential;
            yield return site.ApparentDebyeTemperature;
        }

        // The two GII values always come last, so even empty lists yield two quantities.
        yield return GiiCorrected;
        yield return GiiDifferential;
    }
}

/// <summary>One rigid SiO4, PO4 or CO3 group.</summary>
public sealed class ResultsRigidGroup
{
    public string CentralLabel { get; set; } = string.Empty;
    public List<string> MemberLabels { get; } = [];
    public List<string> SharedAnions { get; } = [];
    /// <summary>
    /// Not initialised here, so it holds the enum's default value until assigned.
    /// </summary>
    public ThermalBondModel Model { get; set; }
    public double PaulingStrength { get; set; } = double.NaN;
    public int DataCount { get; set; }
    public int TlsParameterCount { get; set; }
    public string Weights { get; set; } = string.Empty;
    public ThermalQuantity LibrationT { get; set; } = new() { Format = "F5" };
    public ThermalQuantity LibrationL { get; set; } = new() { Format = "F5" };
    public List<ThermalQuantity> T { get; } = [];
    public List<ThermalQuantity> L { get; } = [];
    public List<ThermalQuantity> S { get; } = [];
    /// <summary>
    /// Empty arrays rather than null by default, so readers can take Length without a null check.
    /// </summary>
    public double[] LEigenvalues { get; set; } = [];
    public double[][] LAxes { get; set; } = [];
    public double FitWR { get; set; } = double.NaN;
    /// <summary>
    /// Null stays distinct from false, meaning no pass or fail was recorded.
    /// </summary>
    public bool? HirshfeldPassed { get; set; }
    public List<string> Indeterminate { get; } = [];
    public List<string> WeakTestViolations { get; } = [];
    public string? Note { get; set; }
}

/// <summary>A <a,b> assignment of two atoms, with all distance variants.</summary>
public sealed class ResultsThermalBond
{
    public string CentralLabel { get; set; } = string.Empty;
    public string NeighborLabel { get; set; } = string.Empty;
    public string Symmetry { get; set; } = string.Empty;
    public string Pair { get; set; } = string.Empty;
    public ThermalBondModel Model { get; set; }
    /// <summary>
    /// Defaults to -1, outside any valid list index, so a bond with no group cannot be confused
    /// with the first group.
    /// </summary>
    public int GroupIndex { get; set; } = -1;

    public ThermalQuantity Distance { get; set; } = new();
    public ThermalQuantity Corrected { get; set; } = new();
    public ThermalQuantity RidingCorrected { get; set; } = new();
    /// <summary>
    /// Empty unless a rider atom was named for RidingCorrected.
    /// </summary>
    public string RiderLabel { get; set; } = string.Empty;
    public ThermalQuantity CorrectedDifferential { get; set; } = new();
    public ThermalQuantity HirshfeldDelta { get; set; } = new() { Format = "F5" };
    public ThermalQuantity HirshfeldDeltaSeparated { get; set; } = new() { Format = "F5" };
    /// <summary>
    /// NaN until a tolerance is set; the per-bond HirshfeldPassed is nullable like the group's.
    /// </summary>
    public double HirshfeldTolerance { get; set; } = double.NaN;
    public bool? HirshfeldPassed { get; set; }
    public string? StaticHint { get; set; }
    public string? Note { get; set; }
}

/// <summary>Bond valence sums and apparent Debye temperature of one ion (a mixed site lists all ions as alternatives).</summary>
public sealed class ResultsThermalSite
{
    /// <summary>
    /// Holds more than one label when IsMixedSite is set, since a mixed site lists all its ions
    /// together.
    /// </summary>
    public List<string> Labels { get; } = [];
    public string Ion { get; set; } = string.Empty;
    public double Nox { get; set; } = double.NaN;
    public ThermalQuantity BondValenceSumCorrected { get; set; } = new() { Format = "F3" };
    public ThermalQuantity BondValenceSumDifferential { get; set; } = new() { Format = "F3" };
    /// <summary>
    /// Formatted with no decimals, like DebyeTemperature in the multi-temperature results.
    /// </summary>
    public ThermalQuantity ApparentDebyeTemperature { get; set; } = new() { Format = "F0" };
    public bool IsMixedSite { get; set; }
    public string? Note { get; set; }
}
