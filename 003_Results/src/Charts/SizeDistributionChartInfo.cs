using System;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Results;

/// <summary>
/// The size distribution a chart carries, with the factors converting its native size into the
/// other size quantities.
/// </summary>
public sealed class SizeDistributionChartInfo
{
    /// <summary>The distribution density in the native size.</summary>
    public required SizeDistributionDensity Density { get; init; }

    /// <summary>The weighting of the native distribution.</summary>
    public required SizeWeighting NativeWeighting { get; init; }

    /// <summary>The label of the native size quantity.</summary>
    public required string NativeQuantityLabel { get; init; }

    /// <summary>The axis label of the native size.</summary>
    public required string NativeAxisLabel { get; init; }

    /// <summary>The crystallite shape.</summary>
    public required string Shape { get; init; }

    /// <summary>The factor converting the native size into the cube root of the volume.</summary>
    public required double CubeRootVolumeFactor { get; init; }

    /// <summary>The factor converting the native size into the diameter, null without a single diameter.</summary>
    public double? DiameterFactor { get; init; }

    /// <summary>The factor converting the native size into the size along a direction <c>[u v w]</c>.</summary>
    public Func<int[], SizeQuantityFactor>? DirectionFactor { get; init; }

    /// <summary>The crystallite aspect as text.</summary>
    public string AspectText { get; init; } = "";

    /// <summary>Why there is no diameter.</summary>
    public string DiameterUnavailableReason { get; init; } = "The crystallite is not a sphere: it has no single diameter.";

    /// <summary>Why there is no size along a direction.</summary>
    public string DirectionUnavailableReason { get; init; } = "The size along a direction is not defined for this model.";

    /// <summary>
    /// The conversion factor from the native size into <paramref name="quantity"/>.
    /// </summary>
    /// <param name="quantity">The size quantity.</param>
    /// <param name="uvw">The direction for the size along a direction.</param>
    public SizeQuantityFactor Factor(SizeQuantity quantity, int[]? uvw = null)
    {
        switch (quantity)
        {
            case SizeQuantity.Native:
                // The native size converts to itself without a check and never assumes a sphere.
                return SizeQuantityFactor.Available(1d, false);
            case SizeQuantity.CubeRootVolume:
                return Checked(CubeRootVolumeFactor);
            case SizeQuantity.EquivalentSphereDiameter:
                // The product is checked, not only the cube-root factor, so a product that
                // overflows to infinity is still rejected.
                return Checked(CubeRootVolumeFactor * SizeQuantities.EquivalentDiameterPerCubeRoot);
            case SizeQuantity.Diameter:
                // Null means the shape has no single diameter, and the configurable reason is
                // reported instead of a factor.
                if (DiameterFactor is not double diameter)
                    return SizeQuantityFactor.Unavailable(DiameterUnavailableReason);
                return Checked(diameter);
            case SizeQuantity.Direction:
                // The direction is validated before the delegate is reached, so the delegate never
                // sees a direction that fails this check. The missing-model reason is given only
                // for a valid direction.
                if (!SizeQuantities.IsValidDirection(uvw))
                    return SizeQuantityFactor.Unavailable("Give a direction [u v w] with at least one index different from 0.");
                if (DirectionFactor == null)
                    return SizeQuantityFactor.Unavailable(DirectionUnavailableReason);

                var factor = DirectionFactor(uvw!);
                // An available factor from the delegate is checked again but keeps its own sphere
                // flag. An unavailable one passes through with the delegate's own reason.
                return factor.UnavailableReason == null ? Checked(factor.K, factor.SphereAssumed) : factor;
            default:
                return SizeQuantityFactor.Unavailable($"Unknown size quantity {quantity}.");
        }
    }

    private static SizeQuantityFactor Checked(double k, bool sphereAssumed = false)
    {
        // Rejects zero, negatives, infinities and NaN. The negated comparison is what catches NaN,
        // since NaN > 0 is false.
        if (!double.IsFinite(k) || !(k > 0d))
            return SizeQuantityFactor.Unavailable("The conversion factor of this model is not a finite positive number.");

        return SizeQuantityFactor.Available(k, sphereAssumed);
    }
}
