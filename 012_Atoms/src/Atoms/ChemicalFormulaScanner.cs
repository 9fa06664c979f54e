/*
 * Splits a flat formula into one token per element, each carrying its count, electronegativity and
 * atomic number from the AtomicWeight table. An unknown symbol, a repeated element or any
 * character that cannot start a symbol, including parentheses, ends the scan with false and an
 * empty list.
 */
using System.Globalization;
namespace Pelrenia.Objects.Atoms;

/*
 * Elemental symbols are case‑sensitive: "Co" (cobalt) vs "CO" (carbon monoxide).
 * Whitespace between tokens is skipped, so multi‑token formulas like "Na Cl" still scan.
 * Counts are ASCII only: multi‑digit (BaTiO3), decimals (Ce0.6Zr0.4O2), none (single atoms).
 */
internal static class ChemicalFormulaScanner
{
    internal readonly record struct Token(string Text, string Symbol, double Count, float En, short Z);
    static readonly Dictionary<string, (float En, short Z)> Lookup = BuildLookup();
    static Dictionary<string, (float En, short Z)> BuildLookup()
    {
        var infos = AtomicWeight.AtomicInfos;
        var dict = new Dictionary<string, (float, short)>(infos.Length, StringComparer.Ordinal);
        foreach (var info in infos)
        {
            if (info?.Symbol is not null && info.AtomicNumber != 0)
            {
                // A missing or non-positive electronegativity becomes float.MaxValue, so such
                // elements sort after all others.
                var en = info.Eletronegativity > 0 ? info.Eletronegativity : float.MaxValue;
                dict[info.Symbol] = (en, info.AtomicNumber);
            }
        }
        return dict;
    }
    internal static bool TryScan(string formula, out List<Token> tokens)
    {
        // State
        tokens = new List<Token>();
        if (string.IsNullOrWhiteSpace(formula))
            return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int i = 0;
        int len = formula.Length;
        while (i < len)
        {
            // Skip
            char c = formula[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            // Element symbol
            if (c is < 'A' or > 'Z')
            {
                tokens.Clear();
                return false;
            }
            var symbolStart = i++;
            // Only one lowercase letter is taken, so a longer lowercase run leaves the rest to
            // fail the capital-letter check.
            if (i < len && formula[i] is >= 'a' and <= 'z')
                i++;
            var symbol = formula[symbolStart..i];
            if (!Lookup.TryGetValue(symbol, out var info))
            {
                tokens.Clear();
                return false;
            }
            // A repeated element, as in "FeOFe", rejects the whole formula because tokens are
            // never merged.
            if (!seen.Add(symbol))
            {
                tokens.Clear();
                return false;
            }
            // Count of element
            var countStart = i;
            var hasDot = false;
            // At most one dot is consumed. A second dot stops the count and then fails the
            // capital-letter check.
            while (i < len && (char.IsAsciiDigit(formula[i]) || formula[i] == '.' && !hasDot))
            {
                if (formula[i] == '.')
                    hasDot = true;
                i++;
            }
            var countText = formula[countStart..i];
            // An unparseable count such as a lone "." becomes NaN rather than failing the scan.
            double count = countText.Length == 0 ? 1d : double.TryParse(countText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : double.NaN;
            // Text keeps the symbol and its count as written, e.g. "O3".
            tokens.Add(new Token(formula[symbolStart..i], symbol, count, info.En, info.Z));
        }
        if (tokens.Count == 0)
            return false;
        return true;
    }
}
