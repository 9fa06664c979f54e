using System;
using System.Globalization;
using BaseLibrary.Numbers;

namespace Pelrenia.Results;

/// <summary>
/// One site's contribution with its share and the esds of that share.
/// </summary>
public record struct ResultsSiteContribution(
    double C,
    double FSite,
    double PhaseDelta,
    double Share)
{
    /// <summary>The esd of <see cref="Share"/>, NaN when unknown.</summary>
    public double ShareEsd { get; init; } = double.NaN;

    /// <summary>The corrected esd of <see cref="Share"/>, NaN when unknown.</summary>
    public double ShareEsdCorrected { get; init; } = double.NaN;

    /// <summary>
    /// <paramref name="fraction"/> as a signed percentage with one decimal and its <c>(esd)</c>
    /// (<paramref name="esd"/> is in the same fractional units) — <c>-3.8(1)</c>; with no finite
    /// <paramref name="esd"/> just the percentage, signed. Null without a finite fraction.
    /// </summary>
    public static string? SignedPercentText(double fraction, double esd, double esdCorrected)
    {
        if (!double.IsFinite(fraction))
            return null;

        var percent = 100.0 * fraction;
        // Without a usable esd the plain percentage is signed, so -0.038 gives "-3.8". A value
        // that rounds to zero uses the unsigned zero section.
        if (!double.IsFinite(esd) || esd <= 0.0)
            return percent.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

        // The esds are scaled with the fraction so they stay in percent units.
        var text = NumbersMethods.DoubleResultText(percent, 100.0 * esd, 100.0 * esdCorrected, "F1");
        // Only a positive value whose text lacks a sign gets a '+'. Negative and zero text is left
        // as it is.
        if (!(percent > 0.0) || text.StartsWith('+'))
            return text;

        return "+" + text;
    }

    /// <summary><see cref="SignedPercentText(double,double,double)"/> without an esd correction.</summary>
    public static string? SignedPercentText(double fraction, double esd) =>
        SignedPercentText(fraction, esd, double.NaN);
}
