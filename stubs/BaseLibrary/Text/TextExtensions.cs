// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using System.Text.RegularExpressions;

namespace BaseLibrary.Text;

/// <summary>Small string and char helpers.</summary>
public static class TextExtensions
{
    public static bool IsNullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);

    public static bool IsNotNullOrWhiteSpace(this string s) => !string.IsNullOrWhiteSpace(s);

    public static bool IsNotNullOrEmpty(this IEnumerable<string> items) => items != null && items.Any();

    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    /// <summary>The text with its first letter in upper case.</summary>
    public static string FirstLetterToUpper(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>"cutoffAxALG" gives "cutoff Ax ALG": a space where a word of the camel case begins.</summary>
    public static string CamelCaseWithSpace(this string s) => s == null ? s : Regex.Replace(s, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

    /// <summary>"Width3" gives "Width 3": numbers set apart from letters by spaces.</summary>
    public static string TextToNumberBetweenSpaces(this string s) => s == null ? s : Regex.Replace(s, "(?<=[A-Za-z])(?=[0-9])|(?<=[0-9])(?=[A-Za-z])", " ");

    private static readonly string[] greekNames = ["alpha", "beta", "gamma", "delta", "epsilon", "zeta", "eta", "theta", "iota", "kappa", "lambda", "mu", "nu", "xi", "omicron", "pi", "rho", "sigma", "tau", "upsilon", "phi", "chi", "psi", "omega"];

    /// <summary>Words (between spaces) that name a Greek letter become the letter: "Tau" gives "τ".</summary>
    public static string TextToGreekBetweenSpaces(this string s) => s == null ? s : string.Join(" ", s.Split(' ').Select(word =>
    {
        int i = Array.IndexOf(greekNames, word.ToLowerInvariant());
        return i < 0 ? word : ((char)('α' + i + (i >= 17 ? 1 : 0))).ToString();
    }));

    /// <summary>"2 θ" gives "2θ": no space between a number and a Greek letter.</summary>
    public static string RemoveSpaceBetweenNumberGreek(this string s) => s == null ? s : Regex.Replace(s, "(?<=[0-9]) (?=[α-ω])|(?<=[α-ω]) (?=[0-9])", "");

    /// <summary>Whether the char holds nothing ('\0').</summary>
    public static bool IsNone(this char c) => c == '\0';
}
