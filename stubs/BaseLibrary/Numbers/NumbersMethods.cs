// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using System.Globalization;

namespace BaseLibrary.Numbers;

/// <summary>Scalar tests and the text of numbers with their esd.</summary>
public static class NumbersMethods
{
    public static bool IsNaN(double x) => double.IsNaN(x);

    public static bool IsNotNaN(double x) => !double.IsNaN(x);

    public static bool IsInfinity(double x) => double.IsInfinity(x);

    public static bool IsPositiveInfinity(double x) => double.IsPositiveInfinity(x);

    public static bool IsOdd(int n) => (n & 1) != 0;

    public static double Bigger(double a, double b) => a > b ? a : b;

    public static double Smaller(double a, double b) => a < b ? a : b;

    /// <summary>Number of decimal places of the shortest text of x (0.025 gives 3).</summary>
    public static int CountDecimal(double x)
    {
        string text = System.Math.Abs(x).ToString("R", CultureInfo.InvariantCulture);
        int exponent = 0;
        int e = text.IndexOfAny(['E', 'e']);
        if (e >= 0)
        {
            exponent = int.Parse(text[(e + 1)..], CultureInfo.InvariantCulture);
            text = text[..e];
        }
        int point = text.IndexOf('.');
        int decimals = (point < 0 ? 0 : text.Length - point - 1) - exponent;
        return decimals > 0 ? decimals : 0;
    }

    /// <summary>1 gives "1st", 2 "2nd", 3 "3rd", 11 "11th", 22 "22nd".</summary>
    public static string OrdinalIntegerToString(int n)
    {
        int lastTwo = System.Math.Abs(n) % 100;
        string suffix = lastTwo is >= 11 and <= 13 ? "th" : (lastTwo % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n.ToString(CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// The value with its esd in parentheses in units of the last digit, e.g. 1.234(5): the esd keeps one
    /// significant digit, two when they are 11 to 19, and the value is rounded to the same place.
    /// A finite positive corrected esd follows in brackets at the same place, 1.234(5)[7].
    /// Without a finite positive esd the value is written with <paramref name="format"/>.
    /// </summary>
    public static string DoubleResultText(double value, double esd, double esdCorrected, string format)
    {
        if (!double.IsFinite(value) || !double.IsFinite(esd) || esd <= 0)
            return value.ToString(format, CultureInfo.InvariantCulture);

        int decimals = -(int)System.Math.Floor(System.Math.Log10(esd));
        double twoDigits = System.Math.Round(esd * System.Math.Pow(10, decimals + 1));
        if (twoDigits is >= 11 and <= 19)
            decimals++;
        else if (System.Math.Round(esd * System.Math.Pow(10, decimals)) >= 10)
            decimals--;

        string text = Rounded(value, decimals) + "(" + EsdDigits(esd, decimals) + ")";
        if (double.IsFinite(esdCorrected) && esdCorrected > 0)
            text += "[" + EsdDigits(esdCorrected, decimals) + "]";
        return text;
    }

    private static string Rounded(double value, int decimals)
    {
        double scale = System.Math.Pow(10, -decimals);
        double rounded = decimals >= 0 ? System.Math.Round(value, System.Math.Min(decimals, 15)) : System.Math.Round(value / scale) * scale;
        if (rounded == 0)
            rounded = 0;
        return rounded.ToString("F" + System.Math.Max(decimals, 0), CultureInfo.InvariantCulture);
    }

    private static string EsdDigits(double esd, int decimals)
    {
        double digits = System.Math.Round(esd * System.Math.Pow(10, decimals));
        if (decimals < 0)
            digits *= System.Math.Pow(10, -decimals);
        return digits.ToString("F0", CultureInfo.InvariantCulture);
    }
}
