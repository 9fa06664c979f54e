/*
 * Rewrites a formula with its elements sorted by ascending electronegativity, breaking ties by
 * atomic number, and joins them with single spaces. Formulas the scanner rejects, or those with
 * only one element, come back unchanged.
 */
using System.Text;
namespace Pelrenia.Objects.Atoms;

public static class FormulaElectronegativityOrderer
{
    public static string Order(string formula)
    {
        if (!ChemicalFormulaScanner.TryScan(formula, out var tokens))
            return formula;
        if (tokens.Count <= 1)
            return formula;
        tokens.Sort(static (a, b) =>
        {
            int cmp = a.En.CompareTo(b.En);
            if (cmp != 0)
                return cmp;
            return a.Z.CompareTo(b.Z);
        });
        var buf = new StringBuilder(formula.Length);
        for (int k = 0; k < tokens.Count; k++)
        {
            if (k > 0)
                buf.Append(' ');
            buf.Append(tokens[k].Text);
        }
        return buf.ToString();
    }
}
