namespace Pelrenia.Math;

/// <summary>
/// The per-structure partition of a pattern and the agreement indices of a fit.
/// </summary>
public static class RietveldPartition
{
    /// <summary>
    /// The contribution-weighted sums of the normalized difference (y - yb)/(yc - yb): the numerator
    /// and the summed contribution, over the points where the difference is positive and finite.
    /// </summary>
    /// <remarks>
    /// Points with zero contribution, a non-positive weight or yc equal to yb are skipped.
    /// </remarks>
    /// <param name="y">Yobs at the reflection's points.</param>
    /// <param name="yb">The structure's own background at those points.</param>
    /// <param name="yc">The values the difference is normalized against.</param>
    /// <param name="w">The fit's weights at those points.</param>
    /// <param name="contribution">One structure's share of the calculated intensity at each point.</param>
    public static (double Numerator, double Denominator) Partition(
        System.ReadOnlySpan<double> y, System.ReadOnlySpan<double> yb, System.ReadOnlySpan<double> yc,
        System.ReadOnlySpan<double> w, System.ReadOnlySpan<double> contribution)
    {
        (double numerator, double denominator, _) = PartitionWithVariance(y, yb, yc, w, contribution);
        return (numerator, denominator);
    }

    /// <summary>The same sums as Partition, and a third: the sum of (contribution/(yc-yb))^2 / w over the same points.</summary>
    public static (double Numerator, double Denominator, double VarianceDenominator) PartitionWithVariance(
        System.ReadOnlySpan<double> y, System.ReadOnlySpan<double> yb, System.ReadOnlySpan<double> yc,
        System.ReadOnlySpan<double> w, System.ReadOnlySpan<double> contribution)
    {
        int n = contribution.Length;
        // Longer arrays are allowed. Only the first n points, the length of the contribution, are
        // read.
        if (y.Length < n || yb.Length < n || yc.Length < n || w.Length < n)
        {
            throw new System.ArgumentException("All arrays must cover the contribution.");
        }

        var numerator = 0.0;
        var denominator = 0.0;
        var denominator33 = 0.0;
        for (int p = 0; p < n; p++)
        {
            double c = contribution[p];
            // A non-positive weight is skipped because the variance sum divides by w.
            if (c == 0 || w[p] <= 0)
            {
                continue;
            }

            double span = yc[p] - yb[p];
            // When yc equals yb the normalized difference has no denominator.
            if (span == 0)
            {
                continue;
            }

            double z = (y[p] - yb[p]) / span;
            // z > 0 also rejects NaN, and IsFinite rejects the infinities an overflowing ratio can
            // give.
            if (z > 0 && double.IsFinite(z))
            {
                numerator += c * z;
                denominator += c;
                double spanTerm = c / span;
                denominator33 += spanTerm * spanTerm / w[p];
            }
        }

        return (numerator, denominator, denominator33);
    }

    /// <summary>Rp: the sum of |Iobs - Icalc| over the sum of Iobs.</summary>
    /// <remarks>
    /// Points with no positive calculated intensity contribute nothing. NaN when no intensity
    /// was observed, in which case the measure is undefined rather than zero.
    /// </remarks>
    public static double RBragg(System.ReadOnlySpan<double> iObs, System.ReadOnlySpan<double> iCalc)
    {
        if (iObs.Length != iCalc.Length)
        {
            throw new System.ArgumentException("Iobs and Icalc must have the same length.");
        }

        var difference = 0.0;
        var observed = 0.0;
        for (int i = 0; i < iObs.Length; i++)
        {
            // A point with no positive calculated intensity is left out of both sums, not just the
            // difference.
            if (iCalc[i] <= 0)
            {
                continue;
            }

            difference += System.Math.Abs(iObs[i] - iCalc[i]);
            observed += iObs[i];
        }

        // NaN also when every point was skipped or the kept Iobs sum to zero or less.
        return observed > 0 ? difference / observed : double.NaN;
    }

    /// <summary>The conventional structure-factor form: the sum of |sqrt(Fo^2) - sqrt(Fc^2)| over the sum of sqrt(Fo^2).</summary>
    /// <remarks>
    /// Reflections with no positive Fc^2 or a negative Fo^2 are skipped. NaN when nothing was observed.
    /// </remarks>
    public static double RF(System.ReadOnlySpan<double> f2Obs, System.ReadOnlySpan<double> f2Calc)
    {
        if (f2Obs.Length != f2Calc.Length)
        {
            throw new System.ArgumentException("F2obs and F2calc must have the same length.");
        }

        var difference = 0.0;
        var observed = 0.0;
        for (int i = 0; i < f2Obs.Length; i++)
        {
            // A negative Fo^2 would make Sqrt return NaN. Example: Fo^2 4 and Fc^2 9 give |2 - 3|
            // / 2 = 0.5.
            if (f2Calc[i] <= 0 || f2Obs[i] < 0)
            {
                continue;
            }

            double fo = System.Math.Sqrt(f2Obs[i]);
            difference += System.Math.Abs(fo - System.Math.Sqrt(f2Calc[i]));
            observed += fo;
        }

        return observed > 0 ? difference / observed : double.NaN;
    }

    /// <summary>Squared observed structure factor: Iobs times Fcalc^2 over the intensity the same model produced.</summary>
    /// <remarks>
    /// NaN when the model intensity is not positive: there is no intensity to scale.
    /// </remarks>
    public static double F2Obs(double f2Calc, double iObs, double iCalc)
        => iCalc > 0 ? f2Calc * iObs / iCalc : double.NaN;
}
