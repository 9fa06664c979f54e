using System.Text.RegularExpressions;

namespace Pelrenia.Basic;

/// <summary>
/// Atom names of the script: element symbol with an optional oxidation number ("Fe", "FE2+"), or the void atom "Va".
/// </summary>
public static class Atoms
{
    // element, then the charge written as sign-number ("+2") or number-sign ("2+")
    private static readonly Regex ionName = new(@"^([A-Za-z]+)(?:([+-])(\d*)|(\d*)([+-]))?$", RegexOptions.CultureInvariant);
    private static readonly Regex atomName = new(@"^[A-Za-z]{1,2}(\d+[+-])?$", RegexOptions.CultureInvariant);

    /// <summary>Whether the word is the void atom (vacancy) "Va".</summary>
    public static bool IsVoidSymbol(string symbol)
    {
        return string.Equals(symbol?.Trim(), "Va", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the oxidation number in the form of the scattering tables, number then sign: "Fe+2" -> "FE2+", "O-" -> "O1-".
    /// A name that is not an element with a charge is returned as is (upper case when asked).
    /// </summary>
    public static string CorrectNOXSignOrder(string name, bool isUpper)
    {
        if (string.IsNullOrWhiteSpace(name))
            return name;
        name = name.Trim();
        if (isUpper)
            name = name.ToUpperInvariant();
        Match match = ionName.Match(name);
        if (!match.Success || (!match.Groups[2].Success && !match.Groups[5].Success))
            return name;
        string sign = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[5].Value;
        string number = match.Groups[2].Success ? match.Groups[3].Value : match.Groups[4].Value;
        return match.Groups[1].Value + (number.Length == 0 ? "1" : number) + sign;
    }

    /// <summary>Whether an atom type is written as element symbol with an optional charge ("Fe", "FE2+").</summary>
    public static bool CheckAtomNameFormat(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && atomName.IsMatch(name);
    }
}
