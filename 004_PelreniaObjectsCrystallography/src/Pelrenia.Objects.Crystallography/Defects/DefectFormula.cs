namespace Pelrenia.Objects.Crystallography.Defects;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A chemical formula written with plain atoms and no charges, such as "CO2" or "Fe3C".
/// A trailing (g) marks a gas.
/// </summary>
public sealed record DefectFormula
{
    /// <summary>
    /// Each match is one symbol, a capital with an optional small letter, and its digits.
    /// Characters that fit no part, such as parentheses or charges, are skipped.
    /// </summary>
    private static readonly Regex Part = new("([A-Z][a-z]?)(\\d*)", RegexOptions.CultureInvariant);
    public DefectFormula(IReadOnlyList<(string Element, int Count)> Elements, bool Gas = false)
    {
        this.Elements = Elements;
        this.Gas = Gas;
    }

    /// <summary>
    /// The atoms of the formula, with the number of atoms of each
    /// species, in the order they are written.
    /// </summary>
    public IReadOnlyList<(string Element, int Count)> Elements { get; init; }

    /// <summary>
    /// Whether the species is a gas.
    /// </summary>
    public bool Gas { get; init; }

    /// <summary>
    /// Parses a formula, such as "H2O" or "CO2(g)".
    /// </summary>
    public static DefectFormula Parse(string text)
    {
        var gas = text.EndsWith("(g)", StringComparison.Ordinal);
        var body = gas
            ? text[..^3]
            : text;
        var parts = new List<(string Element, int Count)>();
        foreach (Match match in Part.Matches(body))
        {
            // No digits means one atom. A count beyond int.MaxValue throws OverflowException.
            var count = match.Groups[2].Value.Length == 0
                ? 1
                : int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // A symbol written twice is merged into its first place: "CH3COOH" gives C2 H4 O2, in
            // that order.
            var index = parts.FindIndex(e => e.Element == match.Groups[1].Value);
            if (index >= 0)
            {
                parts[index] = (parts[index].Element, parts[index].Count + count);
                continue;
            }

            parts.Add((match.Groups[1].Value, count));
        }

        return new DefectFormula(parts, gas);
    }

    /// <summary>
    /// The number of the atoms of a species in the formula.
    /// </summary>
public int CountOf(string element) =>
        Elements.Where(e => e.Element == element).Sum(e => e.Count);

    /// <summary>
    /// Order matters: "CO2" and "O2C" hold the same atoms but are not equal.
    /// </summary>
    public bool Equals(DefectFormula? other) =>
        other is not null && Gas == other.Gas && Elements.SequenceEqual(other.Elements);

    /// <summary>
    /// Only the number of species is hashed. This agrees with Equals, since equal sequences have
    /// equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Gas, Elements.Count);

    /// <summary>
    /// The formula in plain text, with the trailing (g) of a gas.
    /// </summary>
public override string ToString()
    {
        var text = new StringBuilder();
        foreach (var (element, count) in Elements)
        {
            // A count of one is left out, so the text of a parsed formula parses back to the same
            // elements.
            text.Append(element).Append(count == 1 ? string.Empty : count.ToString(CultureInfo.InvariantCulture));
        }

        return Gas
            ? text.Append("(g)").ToString()
            : text.ToString();
    }
}
