using System;
using System.Globalization;

namespace Pelrenia.Agent.Plotting;

/// <summary>
/// A set of uniformly spaced axis ticks: value(i) = Start + i * Step for i in [0, Count).
/// </summary>
public readonly record struct TickSet(double Start, double Step, int Count)
{
    public double this[int index] => Start + index * Step;

    public double End => this[Count - 1];
}

/// <summary>Computes human-friendly ("nice") tick values from the 1-2-5 × 10^n series.</summary>
public static class NiceTicks
{
    /// <summary>Computes ticks spanning [min, max] with roughly maxCount ticks.</summary>
    public static TickSet Compute(double min, double max, int maxCount)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
            throw new ArgumentException($"Invalid range [{min}, {max}].");

        // The range is widened to a nice span before dividing, so the step is nice too. E.g. 0..97
        // with maxCount 5 gives span 100, step 20 and ticks 0..100. That is six ticks, so Count
        // can exceed maxCount.
        double span = NiceNumber(max - min, round: false);
        // Max(1, ...) keeps the divisor positive when maxCount is 1 or less.
        double step = NiceNumber(span / System.Math.Max(1, maxCount - 1), round: true);
        double start = System.Math.Floor(min / step) * step;
        double end = System.Math.Ceiling(max / step) * step;
        // Rounding absorbs floating-point error in the quotient, which would otherwise truncate
        // one tick short.
        int count = (int)System.Math.Round((end - start) / step) + 1;
        return new TickSet(start, step, count);
    }

    /// <summary>Formats a tick value, avoiding floating-point noise and large exponents.</summary>
    public static string Format(double value, double step)
    {
        // The threshold scales with step, so near-zero sums count as zero at any magnitude.
        if (System.Math.Abs(value) < step * 1e-9)
            value = 0.0; // squelch -0 and accumulated arithmetic error

        if (System.Math.Abs(value) >= 1e6)
            return value.ToString("0.##E+0", CultureInfo.InvariantCulture);

        // The 1e-9 nudge keeps steps that are exact powers of ten, such as 0.1, from gaining an
        // extra decimal. E.g. step 0.05 gives two decimals.
        int decimals = step >= 1 ? 0 : System.Math.Clamp((int)System.Math.Ceiling(-System.Math.Log10(step) - 1e-9), 0, 6);
        return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>Rounds a candidate step size to the next "nice" value (1, 2, 5 × 10^n).</summary>
    private static double NiceNumber(double value, bool round)
    {
        // Log10 requires value > 0; Compute guarantees this for the span.
        double exponent = System.Math.Floor(System.Math.Log10(value));
        double fraction = value / System.Math.Pow(10, exponent);

        // Rounding picks the nearest nice value by midpoints. Otherwise it takes the smallest nice
        // value not below the fraction, so the span still covers the range.
        double nice = round
            ? fraction < 1.5 ? 1 : fraction < 3 ? 2 : fraction < 7 ? 5 : 10
            : fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;

        return nice * System.Math.Pow(10, exponent);
    }
}
