/*
 * Gives every size distribution the same shape, wherever it comes from: a chart's
 * SizeDistributionChartInfo, a stored SizeDistributionRecord, a mean and standard deviation typed
 * in by hand, or nothing but a reason. The factories fill the private constructor. Chart and
 * record sources pass Factor requests on to the info's own Factor, manual sources to a closure
 * built here, and missing sources carry only the reason. Callers ask Factor for the multiplier
 * from the native size into a chosen quantity.
 */
using System;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Results;

/// <summary>
/// A size distribution to show: from a chart, from a stored snapshot or entered manually, or
/// missing with the reason.
/// </summary>
public sealed class SizeDistributionSource
{
    /// <summary>
    /// Converts the native size into a requested quantity, with an optional direction. It is null
    /// for missing sources and used only while UnavailableReason is null.
    /// </summary>
    private readonly Func<SizeQuantity, int[]?, SizeQuantityFactor>? factor;

    private SizeDistributionSource(string label, SizeDistributionDensity? density, SizeWeighting weighting,
        string nativeAxisLabel, string aspectText, bool isPrimary, bool isManual,
        Func<SizeQuantity, int[]?, SizeQuantityFactor>? factor, string? unavailableReason, SizeDistributionRecord? record)
    {
        Label = label;
        Density = density;
        NativeWeighting = weighting;
        NativeAxisLabel = nativeAxisLabel;
        AspectText = aspectText;
        IsPrimary = isPrimary;
        IsManual = isManual;
        this.factor = factor;
        UnavailableReason = unavailableReason;
        Record = record;
    }

    /// <summary>The label of the distribution.</summary>
    public string Label { get; }

    /// <summary>The distribution density in the native size, null when unavailable.</summary>
    public SizeDistributionDensity? Density { get; }

    /// <summary>The weighting of the native distribution.</summary>
    public SizeWeighting NativeWeighting { get; }

    /// <summary>The axis label of the native size.</summary>
    public string NativeAxisLabel { get; }

    /// <summary>The crystallite aspect as text.</summary>
    public string AspectText { get; }

    /// <summary>Whether this is the primary distribution.</summary>
    public bool IsPrimary { get; }

    /// <summary>Whether the distribution was entered manually.</summary>
    public bool IsManual { get; }

    /// <summary>Why there is no distribution, null when there is one.</summary>
    public string? UnavailableReason { get; }

    /// <summary>The stored form of the distribution.</summary>
    public SizeDistributionRecord? Record { get; }

    /// <summary>
    /// The conversion factor from the native size into <paramref name="quantity"/>.
    /// </summary>
    public SizeQuantityFactor Factor(SizeQuantity quantity, int[]? uvw = null)
    {
        // A source built with a reason never converts. The fallback text covers a null delegate
        // with no reason.
        if (UnavailableReason == null && factor != null)
            return factor(quantity, uvw);

        return SizeQuantityFactor.Unavailable(UnavailableReason ?? "No size distribution.");
    }

    /// <summary>
    /// The distribution a chart carries.
    /// </summary>
    public static SizeDistributionSource FromChart(string label, SizeDistributionChartInfo? info, bool isPrimary = false)
    {
        ArgumentNullException.ThrowIfNull(label);
        // A chart with no size info gives a missing source rather than an exception; only a null
        // label throws.
        if (info == null)
            return Unavailable(label, "This chart carries no size distribution.", isPrimary);

        // Passing info.Factor as a method group keeps the chart info behind the delegate, so its
        // finite-positive check applies to every later request. The record is built from the info
        // so that the source can be stored.
        return new SizeDistributionSource(label, info.Density, info.NativeWeighting, info.NativeAxisLabel, info.AspectText,
            isPrimary, false, info.Factor, null, SizeDistributionRecord.FromInfo(label, info));
    }

    /// <summary>
    /// The distribution of a stored snapshot.
    /// </summary>
    public static SizeDistributionSource FromRecord(SizeDistributionRecord? record, bool isPrimary = false, string? label = null)
    {
        // With no record the label falls back to "Snapshot", while an unreadable record keeps its
        // own label.
        if (record is null)
            return Unavailable(label ?? "Snapshot", "This snapshot has no size distribution.", isPrimary);

        var info = record.ToInfo();
        if (info == null)
            return Unavailable(label ?? record.Label, "The stored size distribution could not be read.", isPrimary);

        return new SizeDistributionSource(label ?? record.Label, info.Density, info.NativeWeighting, info.NativeAxisLabel,
            info.AspectText, isPrimary, false, info.Factor, null, record);
    }

    /// <summary>
    /// A manually entered distribution given by its mean and standard deviation.
    /// </summary>
    public static SizeDistributionSource FromManual(string label, Enumerators.EnumeratorProperty type, double mean, double sd,
        SizeLengthUnit unit, SizeWeighting weighting, SizeQuantity givenAs, int[]? direction = null)
    {
        ArgumentNullException.ThrowIfNull(label);
        // Native has no meaning for a hand-typed curve, so the caller must name the quantity that
        // the mean and deviation describe.
        if (givenAs == SizeQuantity.Native)
            return Unavailable(label, "A manual curve must say which size it gives: diameter, V^(1/3), equivalent sphere diameter or size along a direction.", false);

        if (givenAs == SizeQuantity.Direction && !SizeQuantities.IsValidDirection(direction))
            return Unavailable(label, "A manual curve given along a direction needs the direction [u v w].", false);

        // Values in nanometres are multiplied by 10 before the density is built, and any other
        // unit is used as entered; a mean of 5 nm becomes 50.
        double toNative = unit == SizeLengthUnit.Nanometer ? 10d : 1d;
        // The property pattern rejects both a null result and a density whose IsValid is false.
        if (SizeDistributionDensity.FromMeanSd(type, mean * toNative, sd * toNative) is not { IsValid: true } density)
            return Unavailable(label, "The mean and the standard deviation must be positive and define a Lognormal or Gamma distribution.", false);

        // The copy keeps the closure's direction fixed if the caller later changes its array.
        int[]? given = direction == null ? null : (int[])direction.Clone();
        bool givenIsVolume = givenAs is SizeQuantity.CubeRootVolume or SizeQuantity.EquivalentSphereDiameter;
        // Every factor below is divided by this value. A curve given as V^(1/3) and asked for
        // V^(1/3) therefore returns SphereCubeRootFactor / SphereCubeRootFactor = 1.
        double nativePerD = givenAs == SizeQuantity.CubeRootVolume ? SizeQuantities.SphereCubeRootFactor : 1d;
        string axisLabel = SizeQuantities.AxisLabel(givenAs, "", given);

        return new SizeDistributionSource(label, density, weighting, axisLabel, "", false, true,
            (quantity, uvw) =>
            {
                double k;
                bool volumeBased;
                switch (quantity)
                {
                    case SizeQuantity.Native:
                        return SizeQuantityFactor.Available(1d, false);
                    case SizeQuantity.CubeRootVolume:
                        k = SizeQuantities.SphereCubeRootFactor;
                        volumeBased = true;
                        break;
                    case SizeQuantity.EquivalentSphereDiameter:
                        k = 1d;
                        volumeBased = true;
                        break;
                    case SizeQuantity.Diameter:
                        k = 1d;
                        volumeBased = false;
                        break;
                    case SizeQuantity.Direction:
                        if (!SizeQuantities.IsValidDirection(uvw))
                            return SizeQuantityFactor.Unavailable("Choose a direction [u v w].");

                        k = 1d;
                        volumeBased = false;
                        // This is a cross-product test. A curve given along [1 0 0] and asked for
                        // [2 0 0] or [-1 0 0] returns 1 unflagged, while [0 1 0] falls through and
                        // is flagged.
                        if (givenAs == SizeQuantity.Direction && given != null && SameDirection(given, uvw!))
                            return SizeQuantityFactor.Available(1d, false);
                        break;
                    default:
                        return SizeQuantityFactor.Unavailable("Unknown size quantity.");
                }

                // && binds before ||. The factor is exact when the same non-direction quantity is
                // asked for, or when the given and asked quantities are both volume-based. Given
                // as diameter and asked for V^(1/3), k = SphereCubeRootFactor, nativePerD = 1, and
                // the sphere flag is set.
                bool exact = quantity == givenAs && quantity != SizeQuantity.Direction || givenIsVolume && volumeBased;
                return SizeQuantityFactor.Available(k / nativePerD, !exact);
            },
            null, null);
    }

    private static bool SameDirection(int[] first, int[] second)
    {
        // The products are formed in long so that large indices cannot overflow int. All three
        // components are zero exactly when the vectors are parallel or antiparallel.
        long x = (long)first[1] * second[2] - (long)first[2] * second[1];
        long y = (long)first[2] * second[0] - (long)first[0] * second[2];
        long z = (long)first[0] * second[1] - (long)first[1] * second[0];
        return x == 0L && y == 0L && z == 0L;
    }

    /// <summary>
    /// A missing distribution with the reason.
    /// </summary>
    public static SizeDistributionSource Missing(string label, string reason, bool isPrimary = false) =>
        Unavailable(label, reason, isPrimary);

    /// <summary>
    /// A missing source has no density, factor or record; Volume and the empty labels only fill the
    /// fields.
    /// </summary>
    private static SizeDistributionSource Unavailable(string label, string reason, bool isPrimary) =>
        new SizeDistributionSource(label, null, SizeWeighting.Volume, "", "", isPrimary, false, null, reason, null);
}
