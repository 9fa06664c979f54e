using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelrenia.Objects.Profiles;


/// <param name="Key">
/// The indices of <paramref name="Representative"/>, space separated in invariant culture, used as a lookup key.
/// </param>
/// <param name="Representative">The representative reflection whose curve stands for the group.</param>
/// <param name="Members">
/// Every reflection with a numerically identical curve, starting with the representative (the lowest index).
/// </param>
public sealed record StrainChartFamily(string Key, int[] Representative,
                                       IReadOnlyList<int[]> Members)
{
    /// <summary>
    /// A short label for a legend entry, foregoing commas to be safe for 3D labels
    /// </summary>
    public string ShortLabel => Hkl(Representative);

    /// <summary>
    /// Legend for all family members
    /// </summary>
    public string LongLabel => string.Join(" ", Members.Select(Hkl));

    internal static string Hkl(int[] hkl) => "(" + KeyOf(hkl) + ")";

    /// <summary>
    /// Invariant culture and spaces keep keys stable across locales and free of commas.
    /// </summary>
    internal static string KeyOf(int[] hkl) => string.Join(" ", hkl.Select(i => i.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>
/// Groups reflections into <see cref="StrainChartFamily"/> values with identical strain curves, for a strain chart's legend.
/// </summary>
public static class StrainChartFamilies
{
    /// <summary>
    /// The most curves any plot here draws at once.
    /// </summary>
    public const int MaxCurves = 15;

    /// <summary>
    /// The middle of <see cref="ProbeLengths"/>, for anything that needs a single length.
    /// </summary>
    public const double ExtremesLength = 100.0;

    /// <summary>
    /// Curves within this relative difference are reported as the same
    /// </summary>
    private const double RelativeTolerance = 1e-9;
    private static readonly double[] ProbeLengths = [10.0, ExtremesLength, 1000.0];

    /// <summary>
    /// Group the reflections by their curve, across <see cref="ProbeLengths"/>.
    /// </summary>
    /// <param name="hkls">Reflections of the same Laue class, as h k l triples</param>
    /// <param name="meanSquareStrain">
    /// Mean square microstrain for a direction and a length.
    /// </param>
    /// <returns>
    /// One <see cref="StrainChartFamily"/> per distinct curve - often far fewer than there are reflections.
    /// The lowest-index member of each family is its <see cref="StrainChartFamily.Representative"/>.
    /// </returns>
    public static IReadOnlyList<StrainChartFamily> Build(IEnumerable<int[]> hkls, Func<double[], double, double> meanSquareStrain)
    {
        ArgumentNullException.ThrowIfNull(hkls);
        ArgumentNullException.ThrowIfNull(meanSquareStrain);

        int normSq(int[] h) => h[0] * h[0] + h[1] * h[1] + h[2] * h[2];
        int nNeg(int[] h) => (h[0] < 0 ? 1 : 0) + (h[1] < 0 ? 1 : 0) + (h[2] < 0 ? 1 : 0);
        // Drops null, non-triple and 0 0 0 entries, then duplicates by key. The order puts the
        // representative first in each family: lower h²+k²+l², then fewer negative indices, then
        // larger h, k and l. For example, (1 0 0) comes before (0 1 0) and (-1 0 0).
        var ordered = hkls.Where(h => h != null && h.Length == 3 && (h[0] != 0 || h[1] != 0 || h[2] != 0))
                                   .DistinctBy(StrainChartFamily.KeyOf)
                                   .OrderBy(normSq).ThenBy(nNeg)
                                   .ThenByDescending(h => h[0]).ThenByDescending(h => h[1]).ThenByDescending(h => h[2])
                                   .ToList();

        var work = new List<(int[] Representative, double[] Curve, List<int[]> Members)>();
        foreach (var h in ordered)
        {
            var curve = Curve(h, meanSquareStrain);
            // A NaN at any probe length drops the reflection from every family.
            if (Array.Exists(curve, double.IsNaN))
                continue;

            // Matches against each family's representative curve only, so near-equal members
            // cannot chain into drifting groups. The first matching family wins.
            int at = work.FindIndex(r => SameCurve(r.Curve, curve));
            if (at >= 0)
                work[at].Members.Add(h);
            else
                work.Add((h, curve, [h]));
        }

        return [.. work.Select(r => new StrainChartFamily(StrainChartFamily.KeyOf(r.Representative), r.Representative, r.Members))];
    }

    /// <summary>
    /// The curves to show first: the most and the least strained at <see cref="ExtremesLength"/>,
    /// then the families of the low-index reflections from <see cref="LowIndex"/>.
    /// </summary>
    /// <param name="families">From <see cref="Build"/>, in any order</param>
    /// <param name="meanSquareStrain">The same measure <paramref name="families"/> were built with</param>
    /// <param name="laue">The Laue class code</param>
    /// <param name="lattice">The lattice code, for the two orthorhombic classes, which need it</param>
    /// <returns>At most <see cref="MaxCurves"/> keys, low-index curves last</returns>
    public static IReadOnlyList<string> DefaultSelection(IReadOnlyList<StrainChartFamily> families, Func<double[], double, double> meanSquareStrain,
                                                         byte laue, byte lattice)
    {
        ArgumentNullException.ThrowIfNull(families);
        ArgumentNullException.ThrowIfNull(meanSquareStrain);

        var selection = new List<string>();
        // Returning here keeps families[0] below from being read on an empty list.
        if (families.Count == 0)
            return selection;

        void take(string key)
        {
            // The cap and duplicate check mean the extremes are kept first, and low-index curves
            // only fill the slots left.
            if (selection.Count < MaxCurves && !selection.Contains(key))
                selection.Add(key);
        }

        // Strict comparisons keep the earliest family on ties. If every value ties, most equals
        // least and take adds the key once.
        var extremes = families.Select(f => meanSquareStrain([f.Representative[0], f.Representative[1], f.Representative[2]], ExtremesLength)).ToArray();
        int most = 0, least = 0;
        for (int i = 1; i < extremes.Length; i++)
        {
            if (extremes[i] > extremes[most])
                most = i;
            if (extremes[i] < extremes[least])
                least = i;
        }
        take(families[most].Key);
        take(families[least].Key);

        // Low-index reflections are matched by curve, not key, because a triple such as (0 1 0)
        // may belong to a family whose representative is another reflection.
        var curves = families.Select(f => Curve(f.Representative, meanSquareStrain)).ToArray();
        foreach (int[] h in LowIndex(laue, lattice))
        {
            var curve = Curve(h, meanSquareStrain);
            if (Array.Exists(curve, double.IsNaN))
                continue;
            int at = Array.FindIndex(curves, c => SameCurve(c, curve));
            if (at >= 0)
                take(families[at].Key);
        }

        return selection;
    }

    /// <summary>
    /// The low-index reflections whose curves are offered by default for a Laue class.
    /// </summary>
    /// <param name="laue">The Laue class code</param>
    /// <param name="lattice">The lattice code, for the two classes that need it</param>
    /// <returns>Reflections as h k l triples</returns>
    public static IReadOnlyList<int[]> LowIndex(byte laue, byte lattice) => laue switch
    {
        9 or
        10 => [[1, 0, 0], [1, 1, 0], [1, 1, 1]],
        7 or
        8 => [[0, 0, 1], [1, 0, 0], [1, 1, 0], [1, 0, 1]],
        5 or
        6 => lattice == 4 ? [[1, 1, 1], [1, 0, 0], [1, 1, 0]] : [[0, 0, 1], [1, 0, 0], [1, 1, 0], [1, 0, 1]],
        3 or
        4 => [[0, 0, 1], [1, 0, 0], [1, 1, 0], [1, 0, 1], [1, 1, 1]],
        _ => [[1, 0, 0], [0, 1, 0], [0, 0, 1], [1, 1, 0], [1, 0, 1], [0, 1, 1], [1, 1, 1]],
    };

    internal static double[] ToDouble(int[] hkl) => [hkl[0], hkl[1], hkl[2]];

    private static double[] Curve(int[] hkl, Func<double[], double, double> meanSquareStrain)
    {
        double[] doubles = ToDouble(hkl);
        // One value per probe length, in the order 10, 100, 1000.
        var curve = new double[ProbeLengths.Length];
        for (int i = 0; i < ProbeLengths.Length; i++)
            curve[i] = meanSquareStrain(doubles, ProbeLengths[i]);
        return curve;
    }

    private static bool SameCurve(double[] a, double[] b)
    {
        // Both arrays come from Curve, so they share the length of ProbeLengths.
        for (int i = 0; i < a.Length; i++)
        {
            double scale = System.Math.Max(System.Math.Abs(a[i]), System.Math.Abs(b[i]));
            // The tolerance scales with the larger magnitude. For example, 1.0 and 1.0000000005
            // differ by 5e-10 ≤ 1e-9, so they count as the same. When both values are 0, only an
            // exact match passes.
            if (System.Math.Abs(a[i] - b[i]) > RelativeTolerance * scale)
                return false;
        }
        return true;
    }
}
