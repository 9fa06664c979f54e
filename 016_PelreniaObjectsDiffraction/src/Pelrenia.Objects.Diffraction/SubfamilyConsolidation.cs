using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.Math;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Result-level aggregation for a <c>Subordinate&lt;ID&gt;</c> family.
/// Promotes the per-subreflection profile metrics (<c>Fwhm</c>,
/// <c>Area</c>) and microstructure metrics (<c>Size</c>,
/// <c>ApparentSize</c>, <c>StrainRMS</c>, <c>StrainMax</c>) held in
/// <c>SubReflections</c> to a single set of values <b>attached to the
/// parent reflection</b>, using intensity-weighted estimators.
/// </summary>
public static class SubfamilyConsolidation
{
    // ============================================================
    //  Composite geometry (peak / area / FWHM / Area/Y).
    // ============================================================

    /// <summary>
    /// Take a composite intensity array and return
    /// <c>(peak height, integral area, FWHM,
    /// integral breadth = area / peak)</c>.
    /// Area and FWHM are scaled by the factor
    /// <c>lambda * 180/(cos(xPeak/2) * π)</c>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static (double Peak, double Area, double Fwhm, double Beta)
        ComputeCompositeGeometry(in Complex[] composite, in double[] sc,
                                  double lambda, double xPeak)
    {
        // composite must have at least one sample, because composite[0] is read unconditionally.
        int n = composite.Length;

        // --- Peak height of the composite: climb from the left edge
        //     while the samples keep rising, then from the right edge.
        double peak = composite[0].Real;
        // Each climb stops at the first sample that does not rise. The right climb must also beat
        // the left result. Example: [1,3,2,5,4] gives 3 from the left, then 4 and 5 from the
        // right, so peak = 5.
        for (int i = 1; i < n / 2 && composite[i].Real > peak; peak = composite[i].Real, i++) { }
        for (int i = n - 1; i > n / 2 && composite[i].Real > peak; peak = composite[i].Real, i--) { }

        // --- Conversion factor.
        double constant = lambda * 180d / (System.Math.Cos(MathMethods.Radians(xPeak / 2)) * System.Math.PI);

        // --- Composite area, scaled by the conversion factor.
        double area = Pelrenia.Objects.Profiles.ProfileMethods.CalculeNumericArea(in composite, in sc) * constant;

        // --- Composite FWHM. Pass the peak as yMax; the left side is
        //     finished unless the peak is the first sample.
        double fwhm = peak != 0d
            ? Pelrenia.Objects.Profiles.ProfileMethods.CalculeNumericFwhm(in composite, in sc, peak,
                                                                          hasShiftFT: peak != composite[0].Real) * constant
            : double.NaN;

        // --- Integral breadth = area / height.
        double beta = peak != 0d ? area / peak : double.NaN;

        // Fwhm and Beta are NaN when the peak height is 0. Beta is computed from the already
        // scaled area. With lambda = 1 and xPeak = 0, the scale factor is 180/π ≈ 57.30.
        return (peak, area, fwhm, beta);
    }

    // ============================================================
    //  ResultsReflection.ProfileTotal consolidation (scalar metrics).
    // ============================================================

    /// <summary>
    /// Aggregate FWHM and Area of <c>resultsRef.SubReflections</c>
    /// onto <c>resultsRef.ProfileTotal</c>.
    ///
    /// Estimator: intensity-weighted mean, skipping entries with
    /// I &lt;= 0 and NaN values per metric.
    /// </summary>
    public static void ConsolidateProfileScalar(ResultsReflection resultsRef)
    {
        // subs must be non-null, because it is enumerated directly.
        var subs = resultsRef.SubReflections;

        // Sum of valid sub-intensities and of their Y values; the
        // ratio totalI / totalY is written into Beta.
        double totalI = 0d;
        // Only subreflections with a positive intensity contribute their Y, and a NaN Y is
        // skipped.
        double totalY = 0d;
        foreach (var s in subs)
        {
            // A NaN intensity counts as 0, so that subreflection is skipped.
            double si = double.IsNaN(s.I.Value) ? 0d : s.I.Value;
            if (si <= 0d) continue;
            totalI += si;
            double yr = s.Y.Value;
            if (!double.IsNaN(yr)) totalY += yr;
        }

        // When no subreflection has a positive intensity, nothing is written and ProfileTotal
        // keeps its previous value, which may be null.
        if (totalI <= 0d) return;

        // Create ProfileTotal when missing so there is always a
        // valid target to fill.
        resultsRef.ProfileTotal ??= new ResultsProfile();

        // Subreflections with no ProfileTotal give null and are left out of the average.
        double fwhmEff = IntensityWeightedAverage(subs, s => s.ProfileTotal?.Fwhm.Value);
        double areaEff = IntensityWeightedAverage(subs, s => s.ProfileTotal?.Area.Value);

        // A NaN average leaves the existing Fwhm or Area untouched.
        if (!double.IsNaN(fwhmEff))
            resultsRef.ProfileTotal.Fwhm = new NumberESD(fwhmEff, "F4");
        if (!double.IsNaN(areaEff))
            resultsRef.ProfileTotal.Area = new NumberESD(areaEff, "F4");

        // Example: intensities 2 and 3 with Y values 1 and 4 give Beta = 5 / 5 = 1.
        if (totalY > 0d)
            resultsRef.ProfileTotal.Beta = new NumberESD(totalI / totalY, "F4");

        // The consolidated profile is never flagged as cut off.
        resultsRef.ProfileTotal.IsCutoff = false;
    }

    // ============================================================
    //  ResultsReflection.Size / StrainRMS / StrainMax consolidation.
    // ============================================================

    /// <summary>
    /// Aggregate microstructure metrics (Size, ApparentSize,
    /// StrainRMS, StrainMax) and their ESDs onto the parent
    /// ResultsReflection, each as an intensity-weighted mean over
    /// the subreflections.
    /// </summary>
    public static void ConsolidateMicrostructure(ResultsReflection resultsRef)
    {
        // This method has no early return, so metrics with no qualifying entry are written as NaN.
        // ESDs are averaged with the same intensity weights as the values.
        var subs = resultsRef.SubReflections;

        double size    = IntensityWeightedAverage(subs, s => s.Size.Value);
        double appSize = IntensityWeightedAverage(subs, s => s.ApparentSize.Value);
        double strRms  = IntensityWeightedAverage(subs, s => s.StrainRMS.Value);
        double strMax  = IntensityWeightedAverage(subs, s => s.StrainMax.Value);

        double sizeESD    = IntensityWeightedAverage(subs, s => s.Size.ESD);
        double appSizeESD = IntensityWeightedAverage(subs, s => s.ApparentSize.ESD);
        double strRmsESD  = IntensityWeightedAverage(subs, s => s.StrainRMS.ESD);
        double strMaxESD  = IntensityWeightedAverage(subs, s => s.StrainMax.ESD);

        resultsRef.Size         = new NumberESD(size,    sizeESD,    "G4");
        resultsRef.ApparentSize = new NumberESD(appSize, appSizeESD, "G4");
        resultsRef.StrainRMS    = new NumberESD(strRms,  strRmsESD,  "G4");
        resultsRef.StrainMax    = new NumberESD(strMax,  strMaxESD,  "G4");
    }

    // ============================================================
    //  Shared helpers
    // ============================================================

    /// <summary>
    /// Intensity-weighted mean of a scalar metric over the
    /// subreflections. Skips entries whose weight is non-positive
    /// or whose metric value is NaN. Returns NaN if no entry
    /// qualifies.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double IntensityWeightedAverage(
        List<ResultsReflection> subs,
        System.Func<ResultsReflection, double?> valueSelector)
    {
        // total sums the weights and totalW sums the weighted values.
        double total     = 0d;
        double totalW    = 0d;
        bool   hasValue  = false;

        foreach (var s in subs)
        {
            // Example: weights 1 and 3 with values 10 and 20 give (10 + 60) / 4 = 17.5.
            double w = double.IsNaN(s.I.Value) ? 0d : s.I.Value;
            if (w <= 0d) continue;

            double? v = valueSelector(s);
            if (v is null) continue;
            double vv = v.Value;
            if (double.IsNaN(vv)) continue;

            total    += w;
            totalW   += w * vv;
            hasValue  = true;
        }

        // Weights are always positive when they are added, so hasValue implies total > 0. The
        // result is NaN when no entry qualifies.
        if (!hasValue || total <= 0d) return double.NaN;
        return totalW / total;
    }
}
