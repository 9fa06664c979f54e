namespace Pelrenia.Math;

/// <summary>Converts relative phase amounts to weight percent, with errors.</summary>
/// <remarks>
/// With an internal standard, the non-crystalline amount is 100 minus the sum of the crystalline phases.
/// It is published with its sign and is never clamped.
/// </remarks>
public sealed class PhaseAmountCalculator : IPhaseAmountCalculator
{
    /// <summary>The note attached to a result whose non-crystalline amount is negative.</summary>
    /// <remarks>
    /// The value is never clamped: an operator reads the sign, and clamping would hide it.
    /// </remarks>
    public const string NegativeNonCrystallineNote = "The non-crystalline amount is negative: the Rietveld fit gives less of the internal standard than the written amount. Check the written weight percent and crystallinity of the standard, microabsorption between the standard and the sample, and the structure model of the standard. The value is published as calculated, not truncated.";

    /// <inheritdoc />
    public double NormalizedAmountEsd(double w, double wEsd, double sum, double sumEsd2)
    {
        // A NaN esd counts as zero variance, so a phase without an esd still gets an error from
        // the other terms.
        double wVar = double.IsNaN(wEsd) ? 0 : (wEsd * wEsd);
        double frac = w / sum;
        // sumEsd2 includes this phase's own variance, so subtracting it leaves the rest of the
        // sum. The clamp at zero keeps Sqrt from returning NaN when the inputs leave a slightly
        // negative remainder.
        double restVar = System.Math.Max(0, sumEsd2 - wVar);    // variance of the sum over everything that is not this phase
        // Propagation for w/sum with w and the rest independent: d/dw is (1 - frac)/sum and
        // d/drest is -frac/sum. Example: w 30, sum 100, wEsd 1, sumEsd2 4 give frac 0.3, restVar
        // 3, variance 0.49 + 0.27 = 0.76, result 0.87.
        double variance = (1 - frac) * (1 - frac) * wVar + frac * frac * restVar;
        return 100.0 / sum * System.Math.Sqrt(variance);
    }

    /// <inheritdoc />
    public InternalStandardAmounts? WithInternalStandard(
        System.ReadOnlySpan<double> w, System.ReadOnlySpan<double> wEsd,
        int standardIndex, double weightPercent, double crystallinity)
    {
        // The negated test also rejects NaN, which fails both comparisons.
        if (!(weightPercent > 0 && weightPercent < 100))
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(weightPercent), weightPercent,
                "The weight percent of the internal standard must be between 0 and 100, exclusive.");
        }
        if (!(crystallinity > 0 && crystallinity <= 1))
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(crystallinity), crystallinity,
                "The crystallinity of the internal standard must be greater than 0 and at most 1.");
        }
        if (wEsd.Length != w.Length)
        {
            throw new System.ArgumentException("There must be one esd for each phase amount.", nameof(wEsd));
        }
        // An index outside the phases gives null, not an exception.
        if (standardIndex < 0 || standardIndex >= w.Length)
        {
            return null;
        }

        double standardAmount = w[standardIndex];
        if (!(standardAmount > 0))
        {
            // A standard that the fit found no peaks for has nothing to contribute; dividing by it
            // would publish infinities instead of a refusal.
            return null;
        }

        // Example: weightPercent 20, crystallinity 1, standard amount 25 give 100*20/80/25 = 1, so
        // phases of 50 and 25 read 50 and 25 wt% and the non-crystalline amount is 25.
        double factor = 100.0 * weightPercent * crystallinity / (100.0 - weightPercent) / standardAmount;
        // The factor divides by the standard amount, so the standard's relative error scales every
        // phase amount alike.
        double standardRel = EsdOrZero(wEsd[standardIndex]) / standardAmount;
        double standardVar = standardRel * standardRel;

        var amounts = new double[w.Length];
        var errors = new double[w.Length];
        var crystalline = 0.0;
        var crystallineVar = 0.0;
        var missing = 0;
        for (int i = 0; i < w.Length; i++)
        {
            if (i != standardIndex)
            {
                // A NaN phase is left out of the crystalline sum and counted in missing, so its
                // share falls into the non-crystalline amount.
                if (double.IsNaN(w[i]))
                {
                    amounts[i] = double.NaN;
                    errors[i] = double.NaN;
                    missing++;
                    continue;
                }

                double value = factor * w[i];
                double phaseEsd = factor * EsdOrZero(wEsd[i]);
                double phaseVar = phaseEsd * phaseEsd;
                double variance = phaseVar + value * value * standardVar;
                amounts[i] = value;
                errors[i] = System.Math.Sqrt(variance);
                crystalline += value;
                // Only each phase's own variance is summed here. The standard's term is shared by
                // all phases and is added once for the whole sum below.
                crystallineVar += phaseVar;
            }
        }

        // Negative when the crystalline phases exceed 100. It is left unclamped; see
        // NegativeNonCrystallineNote.
        double nonCrystalline = 100.0 - crystalline;
        double nonCrystallineEsd = System.Math.Sqrt(crystallineVar + crystalline * crystalline * standardVar);
        return new InternalStandardAmounts(amounts, errors, nonCrystalline, nonCrystallineEsd, missing);
    }

    // A missing (NaN) esd counts as zero.
    private static double EsdOrZero(double esd) => double.IsNaN(esd) ? 0 : esd;
}
