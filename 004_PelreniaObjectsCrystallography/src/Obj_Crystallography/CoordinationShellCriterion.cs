using Pelrenia.Objects.Atoms;

namespace Pelrenia.Objects.Crystallography;

// The gap rule that reads the coordination shell off a sorted column of atom →
// neighbour distances.
internal static class CoordinationShellCriterion
{
    // Ratios of consecutive distances at or above this opens a gap.
    public const double MetallicGapRatio = 1.13;

    // Slack added to the inferred bond distance.
    private const double Tolerance = 0.000001;

    /// <summary>
    /// Symbols are grouped case-insensitively; when a symbol repeats, the first entry's value wins.
    /// </summary>
    private static readonly Dictionary<string, float> Electronegativity = AtomicWeight.AtomicInfos
        .GroupBy(info => info.Symbol, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.First().Eletronegativity, StringComparer.OrdinalIgnoreCase);

    // The shell count: the count at the first gap, else the count at the largest
    // ratio. Counts are 1-based positions in the sorted array.
    public static int GeometricShellCount(IReadOnlyList<double> sortedDistances)
    {
        var count = sortedDistances.Count;
        // An empty list gives 0 and a single distance gives 1: there is no ratio to test.
        if (count <= 1)
            return count;

        var shell = count;                 // no gap: the shell is the largest count
        // The 1e-9 margin stops exactly equal distances from counting as the largest ratio. With
        // 2.0, 2.1, 2.3 the ratios are 1.05 and 1.095, so the shell is 2. With 2.0, 2.05, 2.4 the
        // ratio 1.171 opens a gap at count 2.
        var largestRatio = 1.0 + 1e-9;     // deterministic when nothing reaches 1.13
        for (var i = 0; i + 1 < count; i++)
        {
            // A zero distance followed by a positive one gives an infinite ratio, which ends the
            // shell there.
            var ratio = sortedDistances[i + 1] / sortedDistances[i];
            if (ratio >= MetallicGapRatio)
                return i + 1;              // the first qualifying ratio defines the shell
            if (ratio > largestRatio)
            {
                largestRatio = ratio;
                shell = i + 1;
            }
        }
        return shell;
    }

    // The largest bond distance for the pair: the lower-electronegativity element
    // plays the cation, with the most permissive bond-valence parameters.
    public static double InferredBondDistance(string elementA, string elementB)
        => InferredBondDistance(BondValenceTable.Embedded, elementA, elementB);

    public static double InferredBondDistance(IBondValenceTable table, string elementA, string elementB)
    {
        // NaN is the "no bond" result; callers test it with double.IsFinite.
        if (string.IsNullOrEmpty(elementA) || string.IsNullOrEmpty(elementB))
            return double.NaN;
        // An unknown symbol, a non-positive electronegativity or a tie leaves no cation role to
        // assign, so the result is NaN.
        if (!Electronegativity.TryGetValue(elementA, out var electronegativityA)
            || !Electronegativity.TryGetValue(elementB, out var electronegativityB)
            || electronegativityA <= 0f || electronegativityB <= 0f
            || electronegativityA == electronegativityB)
        {
            return double.NaN;
        }

        // The lower electronegativity plays the cation.
        var (cation, anion) = electronegativityA < electronegativityB ? (elementA, elementB) : (elementB, elementA);
        if (!table.TryGetMostPermissive(cation, anion, out var referenceDistance, out var softness))
            return double.NaN;

        return BondValenceMethods.MaxBondDistance(referenceDistance, softness);
    }

    // Which pair member plays the cation in the inferred bond (lower
    // electronegativity). False when the pair has no inferable bond.
    public static bool TryGetCationAnionRoles(string elementA, string elementB, out bool firstIsCation)
        => TryGetCationAnionRoles(BondValenceTable.Embedded, elementA, elementB, out firstIsCation);

    public static bool TryGetCationAnionRoles(IBondValenceTable table, string elementA, string elementB, out bool firstIsCation)
    {
        firstIsCation = false;
        // The finite-distance check also guarantees that both symbols are in the dictionary before
        // the indexers on the next line run.
        if (!double.IsFinite(InferredBondDistance(table, elementA, elementB)))
            return false;

        firstIsCation = Electronegativity[elementA] < Electronegativity[elementB];
        return true;
    }

    // True when the pair has an inferred bond distance and the distance does not
    // exceed it.
    public static bool IsInferredBond(string elementA, string elementB, double distance)
        => IsInferredBond(BondValenceTable.Embedded, elementA, elementB, distance);

    public static bool IsInferredBond(IBondValenceTable table, string elementA, string elementB, double distance)
    {
        var referenceDistance = InferredBondDistance(table, elementA, elementB);
        // A NaN distance compares false here, so it is never a bond.
        return double.IsFinite(referenceDistance) && distance <= referenceDistance + Tolerance;
    }
}
