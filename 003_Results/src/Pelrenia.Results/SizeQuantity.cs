using System;
using System.Globalization;
using BaseLibrary.Math;

namespace Pelrenia.Results;

/// <summary>
/// The crystallite-size quantities a size can be expressed as.
/// </summary>
public enum SizeQuantity
{
    /// <summary>The size as the model reports it, labelled with the model's own axis caption.</summary>
    Native = 0,

    /// <summary>Crystallite diameter D, in Å.</summary>
    Diameter = 1,

    /// <summary>Cube root of the crystallite volume, V^(1/3), in Å.</summary>
    CubeRootVolume = 2,

    /// <summary>Diameter of the sphere of equal volume, (6V/π)^(1/3), in Å.</summary>
    EquivalentSphereDiameter = 3,

    /// <summary>The crystallite size along the crystallographic direction [u v w], in Å.  Direction required.</summary>
    Direction = 4,
}

/// <summary>
/// A conversion factor from the model's native size to the quantity the analyst asks for, and the reason the factor is not
/// available when it is not.
/// </summary>
/// <param name="K">The dimensionless ratio (requested ⟷ native); NaN when the conversion is unavailable.</param>
/// <param name="UnavailableReason">A one-line reason, when the conversion is not possible; null when it is.</param>
/// <param name="SphereAssumed">True when the factor assumes spherical crystallites.</param>
public readonly record struct SizeQuantityFactor(double K, string? UnavailableReason = null, bool SphereAssumed = false)
{
    /// <summary>
    /// A factor made through Available with a NaN, infinite or non-positive k still counts as
    /// unavailable.
    /// </summary>
    public bool IsAvailable => UnavailableReason == null && double.IsFinite(K) && K > 0.0;

    public static SizeQuantityFactor Available(double k, bool sphereAssumed = false)
        => new(k, null, sphereAssumed);

    /// <summary>
    /// K is always NaN here, so IsAvailable is false for two separate reasons.
    /// </summary>
    public static SizeQuantityFactor Unavailable(string reason)
        => new(double.NaN, reason);
}

/// <summary>Small helpers for labelling and parsing the sizes.</summary>
public static class SizeQuantities
{
    /// <summary>(π/6)^(1/3): the cube root of the volume of a sphere of unit diameter.</summary>
    public static readonly double SphereCubeRootFactor = System.Math.Cbrt(MathMethods.SphereVolumeFromDiameter(1.0));

    /// <summary>
    /// (6/π)^(1/3) ≈ 1.2407. Example: V^(1/3) = 10 Å gives an equivalent sphere diameter of about
    /// 12.41 Å.
    /// </summary>
    public static readonly double EquivalentDiameterPerCubeRoot = 1.0 / SphereCubeRootFactor;

    /// <summary>
    /// The enum name is the key, and Parse reads it back case-insensitively.
    /// </summary>
    public static string Key(SizeQuantity quantity) => quantity.ToString();

    public static SizeQuantity? Parse(string? key)
        => Enum.TryParse<SizeQuantity>(key, ignoreCase: true, out var q) && Enum.IsDefined(q) ? q : null;

    /// <summary>
    /// Three elements are indexed, so a shorter array throws. The invariant culture keeps the digit
    /// and sign format independent of locale.
    /// </summary>
    public static string DirectionText(int[] uvw)
        => string.Create(CultureInfo.InvariantCulture, $"[{uvw[0]} {uvw[1]} {uvw[2]}]");

    /// <summary>
    /// The axis caption.  <see cref="SizeQuantity.Native"/> uses the pattern's own axis label.
    /// </summary>
    public static string AxisLabel(SizeQuantity quantity, string nativeAxisLabel, int[]? uvw) => quantity switch
    {
        SizeQuantity.Native => nativeAxisLabel,
        SizeQuantity.Diameter => "Crystallite diameter D (Å)",
        SizeQuantity.CubeRootVolume => "Cube root of crystallite volume V^(1/3) (Å)",
        SizeQuantity.EquivalentSphereDiameter => "Equivalent sphere diameter (6V/pi)^(1/3) (Å)",
        SizeQuantity.Direction => uvw is { Length: 3 }
            ? "Crystallite size along " + DirectionText(uvw) + " (Å)"
            : "Crystallite size along a direction (Å)",
        _ => nativeAxisLabel,
    };

    /// <summary>A short label for the control.</summary>
    public static string ShortLabel(SizeQuantity quantity) => quantity switch
    {
        SizeQuantity.Native => "Native size",
        SizeQuantity.Diameter => "Diameter",
        SizeQuantity.CubeRootVolume => "V^(1/3)",
        SizeQuantity.EquivalentSphereDiameter => "Equivalent sphere diameter",
        SizeQuantity.Direction => "Size along [uvw]",
        _ => quantity.ToString(),
    };

    /// <summary>
    /// A usable direction: three integers, not the null vector (which has no size along it).
    /// </summary>
    public static bool IsValidDirection(int[]? uvw)
        => uvw is { Length: 3 } && (uvw[0] != 0 || uvw[1] != 0 || uvw[2] != 0);
}
