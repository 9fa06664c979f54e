/*
 * Parses a chemical formula with nested parenthesized groups and integer or decimal counts into
 * element counts, then sums those counts with atomic weights into a molar mass. Groups live on a
 * stack of lists. '(' opens a group, and ')' closes it and multiplies its entries by the count
 * that follows.
 */
using System.Globalization;
namespace Pelrenia.Objects.Atoms;

public static class ChemicalFormulaMass
{
    static Dictionary<string, float> BuildWeights()
    {
        var infos = AtomicWeight.AtomicInfos;
        var dict = new Dictionary<string, float>(infos.Length, StringComparer.Ordinal);
        foreach (var info in infos)
            if (info?.Symbol is not null && info.AtomicNumber != 0)
                dict[info.Symbol] = info.Weigth;
        return dict;
    }
    static readonly Dictionary<string, float> Weights = BuildWeights();
    const int MaxDepth = 8;
    const int MaxLength = 512;

    public static bool TryGetMolarMass(string formula, out double gramsPerMole)
    {
        gramsPerMole = 0;
        if (!TryGetElementCounts(formula, out var counts)) return false;
        double mass = 0;
        // Indexing cannot miss, because counts only admits symbols found in Weights with a
        // positive weight.
        foreach (var (symbol, count) in counts) mass += count * Weights[symbol];
        if (!double.IsFinite(mass) || mass <= 0) return false;
        gramsPerMole = mass;
        return true;
    }
    public static bool TryGetElementCounts(string formula, out IReadOnlyList<(string Symbol, double Count)> counts)
    {
        counts = Array.Empty<(string, double)>();
        if (string.IsNullOrWhiteSpace(formula) || formula.Length > MaxLength) return false;
        var stack = new List<List<(string Symbol, double Count)>> { new() };
        int i = 0;
        while (i < formula.Length)
        {
            var c = formula[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(')
            {
                // Up to eight nested groups are allowed: the stack starts at one list and may grow
                // to nine.
                if (stack.Count > MaxDepth) return false;
                stack.Add(new());
                i++;
                continue;
            }
            if (c == ')')
            {
                if (stack.Count == 1) return false;
                i++;
                if (!TryReadCount(formula, ref i, out var multiplier)) return false;
                var group = stack[^1];
                stack.RemoveAt(stack.Count - 1);
                // Repeated elements stay as separate entries, e.g. "Ca(OH)2" gives Ca 1, O 2, H 2.
                foreach (var (symbol, count) in group) stack[^1].Add((symbol, count * multiplier));
                continue;
            }
            if (c is < 'A' or > 'Z') return false;
            int start = i++;
            while (i < formula.Length && formula[i] is >= 'a' and <= 'z') i++;
            var element = formula[start..i];
            if (!TryReadCount(formula, ref i, out var elementCount)) return false;
            if (!Weights.TryGetValue(element, out var weight) || weight <= 0) return false;
            stack[^1].Add((element, elementCount));
        }
        // Fails on an unclosed '(' or when no element was read, as for "()".
        if (stack.Count != 1 || stack[0].Count == 0) return false;
        counts = stack[0];
        return true;
    }
    static bool TryReadCount(string formula, ref int i, out double count)
    {
        count = 1;
        int start = i;
        bool seenDot = false;
        while (i < formula.Length && (char.IsAsciiDigit(formula[i]) || formula[i] == '.'))
        {
            if (formula[i] == '.') seenDot = true;
            i++;
        }
        // With no digits the count is 1 and i is left unmoved.
        if (i == start) return true;
        // A decimal count followed directly by a capital or '(' fails. So "Ce0.6Zr0.4O2" is
        // rejected, while "Ce0.6 Zr0.4 O2" parses.
        if (seenDot && i < formula.Length && (formula[i] is >= 'A' and <= 'Z' || formula[i] == '(')) return false;
        // Text like "1.2.3" fails to parse, and zero counts are rejected.
        if (!double.TryParse(formula[start..i], NumberStyles.Float, CultureInfo.InvariantCulture, out count) || !double.IsFinite(count) || count <= 0)
            return false;
        return true;
    }
}
