/*
 * Scales an ESD by a factor given as text, returning NaN whenever the ESD, the text or the parsed
 * factor is missing, non-finite or not positive.
 */
using System.Globalization;

namespace Pelrenia.Math.Nodes;

public static class CorrectedEsdFactor
{
    public static double FromFactor(double esd, string factor)
    {
        if (string.IsNullOrWhiteSpace(factor) || !double.IsFinite(esd) || esd <= 0)
        {
            return double.NaN;
        }

        // Parsing uses the invariant culture and allows thousands separators and a trailing sign,
        // so "1,000" reads as 1000. With esd 0.01 and factor "2", the result is 0.02.
        if (!double.TryParse(
                factor,
                NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign,
                CultureInfo.InvariantCulture,
                out double value))
        {
            return double.NaN;
        }

        if (!double.IsFinite(value) || value <= 0)
        {
            return double.NaN;
        }

        return esd * value;
    }

    public static double Valid(double correctedEsd)
    {
        return IsValid(correctedEsd) ? correctedEsd : double.NaN;
    }

    public static bool IsValid(double esd)
    {
        return double.IsFinite(esd) && esd > 0;
    }
}
