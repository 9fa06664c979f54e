namespace Pelrenia.Results;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;

/// <summary>
/// Builds the reported restraints, and collects the warnings that follow from the whole cell.
/// </summary>
public static class ThermalRestraintReport
{
    /// <summary>
    /// The diagnosis of one cell, with the model together with whatever the refinement gave, since that is
    /// how the test works; <paramref name="final"/> absent for a single point.
    /// </summary>
    public static ResultsThermalRestraint Build(
        ThermalContactDeltas deltas,
        double temperatureK,
        ResultsThermalInput? input,
        bool hasRestraint,
        IEnumerable<ResultsThermalFunction> functions,
        double roomLowerU,
        double roomUpperU,
        (IReadOnlyList<double> Distances, IReadOnlyList<double> BondValenceSums)? final = null)
    {
        // The report copies the model as analysed and, where given, the refined values. Warnings
        // are added only after every bond and site is in place.
        ResultsThermalAnalysis analysis = deltas.Analysis;
        ResultsThermalRestraint report = new() { TemperatureK = temperatureK, HasRestraint = hasRestraint };

        for (int i = 0; i < analysis.Bonds.Count; i++)
        {
            ResultsThermalBond bond = analysis.Bonds[i];
            // The refined geometry when there is one: warnings and the test concern the model that results.
            double centralDistance = final is null || i >= final.Value.Distances.Count
                ? bond.Distance.Value
                : final.Value.Distances[i];
            report.Bonds.Add(new ResultsThermalRestraintBond
            {
                CentralLabel = bond.CentralLabel,
                NeighborLabel = bond.NeighborLabel,
                Symmetry = bond.Symmetry,
                Distance = centralDistance,
                Delta = bond.CorrectedDifferential.Value - bond.Distance.Value,
            });
        }

        for (int i = 0; i < analysis.Sites.Count; i++)
        {
            ResultsThermalSite site = analysis.Sites[i];
            // Sites pair with the refined sums by position, in the same way as the bonds, with the
            // same fallback when the list is shorter.
            double bondValenceSum = final is null || i >= final.Value.BondValenceSums.Count
                ? site.BondValenceSumDifferential.Value
                : final.Value.BondValenceSums[i];
            ResultsThermalRestraintSite reported = new() { Nox = site.Nox, BondValenceSum = bondValenceSum };
            reported.Labels.AddRange(site.Labels);
            report.Sites.Add(reported);
        }

        report.Functions.AddRange(functions);
        Warn(report, analysis, input, temperatureK, roomLowerU, roomUpperU);
        return report;
    }

    private static void Warn(ResultsThermalRestraint report, ResultsThermalAnalysis analysis,
        ResultsThermalInput? input, double temperatureK, double roomLowerU, double roomUpperU)
    {
        // Scaled back to the temperature of the experiment: the 295 K bounds in a 600 K cell would warn about
        // things that are fine there.
        if (input is not null)
        {
            (double lower, double upper) = DebyeMethods.ScaleRange(roomLowerU, roomUpperU,
                temperatureK, 150, 600, 295);
            // The scaled bounds are computed once per report and apply to every atom.
            List<string> outside = [];
            foreach (ThermalAtom atom in input.Atoms)
            {
                double smallest = SmallestU(atom);
                // An atom whose smallest U is NaN, or bounds that fail to scale, are left out
                // rather than reported. Values on a bound count as outside.
                if (double.IsFinite(smallest) && double.IsFinite(lower) && double.IsFinite(upper)
                    && (smallest <= lower || smallest >= upper))
                {
                    // Five decimals at most, with the invariant culture, so 0.0123 prints as
                    // "0.0123" in any locale.
                    outside.Add(Invariant($"{atom.Label} ({smallest:0.#####} Å²)"));
                }
            }
            if (outside.Count > 0)
            {
                report.Warnings.Add(Invariant($"the U of {string.Join(", ", outside)} is at the physical limit at {temperatureK:0.#} K ({lower:0.#####} to {upper:0.#####} Å²): the thermal correction from it is not credible; separate the non-thermal part with UStatic, UStaticCorrelated or USystematic."));
            }
        }

        // Distinct lists a label pair once, even when several symmetry copies of the bond fail.
        List<string> failed = analysis.Bonds.Where(b => b.HirshfeldPassed == false)
            .Select(b => $"{b.CentralLabel}-{b.NeighborLabel}").Distinct().ToList();
        if (failed.Count > 0)
        {
            report.Warnings.Add($"the bonds {string.Join(", ", failed)} fail the Hirshfeld rigid-bond test: part of the U along the bond is not vibration; declare it with UStatic or UStaticCorrelated.");
        }

        List<ResultsThermalSite> soft = analysis.Sites
            .Where(s => double.IsFinite(s.ApparentDebyeTemperature.Value) && s.ApparentDebyeTemperature.Value < 100.0).ToList();
        if (soft.Count > 0)
        {
            report.Warnings.Add(Invariant($"the apparent Debye temperature of {string.Join(", ", soft.Select(s => $"{string.Join("/", s.Labels)} ({s.ApparentDebyeTemperature.Value:0} K)"))} is below 100 K: the U is too large to be vibration; separate the static or systematic part with UStatic, UStaticCorrelated or USystematic."));
        }

        // With nothing declared, a U outside the Debye range points to a non-thermal part that should be declared.
        // Only when the whole cell agrees: one atom above the range happens, a common offset is USystematic.
        if (input is not null && (input.Decomposition is null || !input.Decomposition.IsDeclared))
        {
            // An atom between the two Debye values is counted but is neither above nor below. One
            // such atom therefore keeps the cell-wide warning back.
            int above = 0;
            int below = 0;
            int counted = 0;
            foreach (ThermalAtom atom in input.Atoms)
            {
                double meanU = MeanU(atom);
                // The Debye range is 150–600 K.
                double ceiling = DebyeMethods.DebyeU(temperatureK, 600, atom.Mass);
                double floor = DebyeMethods.DebyeU(temperatureK, 150, atom.Mass);
                if (double.IsFinite(meanU) && double.IsFinite(ceiling) && double.IsFinite(floor))
                {
                    counted++;
                    // "above" compares with the value at 150 K and "below" with the value at 600
                    // K, whatever the local names suggest.
                    if (meanU > floor) above++;
                    else if (meanU < ceiling) below++;
                }
            }
            // At least two atoms are needed, so a cell-wide offset is never inferred from a single
            // atom.
            if (counted >= 2 && (above == counted || below == counted))
            {
                report.Warnings.Add(Invariant($"every U of the cell is {(above == counted ? "above" : "below")} the Debye range at {temperatureK:0.#} K: a common displacement is likely a systematic error (absorption, roughness); declare it with USystematic, or the static part with UStatic or UStaticCorrelated."));
            }
        }
    }

    /// <summary>The smallest U of an atom: anisotropic files carry the full tensor.</summary>
    private static double SmallestU(ThermalAtom atom)
    {
        double[]? u = atom.Uanis;
        if (u is null || u.Length != 6)
        {
            // Any length other than six is treated as isotropic.
            return atom.Uiso;
        }
        // One non-finite component makes the whole tensor unusable; NaN makes the caller skip the
        // atom.
        if (u.Any(e => !double.IsFinite(e)))
        {
            return double.NaN;
        }
        // The order is U11, U22, U33, U12, U13, U23, so u[3] sits at (1,2), u[4] at (1,3) and u[5]
        // at (2,3).
        MatrixArrays matrix = new([[u[0], u[3], u[4]], [u[3], u[1], u[5]], [u[4], u[5], u[2]]]);
        try
        {
            // A failed decomposition gives NaN, and the atom is then skipped instead of aborting
            // the report.
            MatrixMethods.SymmetricEigen(matrix, out double[] values, out _, 50);
            return values.Min();
        }
        catch (System.Exception) { return double.NaN; }
    }

    /// <summary>The mean U of an atom: the trace over three, which for an anisotropic file is the full tensor.</summary>
    private static double MeanU(ThermalAtom atom)
    {
        double[]? u = atom.Uanis;
        // The off-diagonal terms do not enter. For example, U11 0.01, U22 0.02 and U33 0.03 give
        // 0.02.
        return u is null || u.Length != 6 ? atom.Uiso : (u[0] + u[1] + u[2]) / 3.0;
    }

    /// <summary>
    /// Numbers in warnings always use the invariant culture, so a decimal point never turns into a
    /// comma.
    /// </summary>
    private static string Invariant(System.FormattableString text) =>
        text.ToString(CultureInfo.InvariantCulture);
}
