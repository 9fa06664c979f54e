using System;
using System.Collections.Generic;
using BaseLibrary.Math;

namespace Pelrenia.Results;

/// <summary>
/// The bond-valence estimate of the cell's mean linear expansion between the CIF's measurement temperature and the experiment temperature.
/// </summary>
/// <remarks>
/// Each bond's force constant follows Brown, Dabkowski and McCleary (1997): k = 450·v − 140·[1 − e^(−450·v/140)].  A bond contributes
/// 1.35·k_B/k per kelvin divided by its length, and the cell's rate is the mean over all contributing bonds.
/// </remarks>
public static class CellThermalScaling
{
    /// <summary>Coefficients of the force-constant expression.</summary>
    public const double ForceConstantA = 450.0;
    public const double ForceConstantB = 140.0;

    /// <summary>The factor that turns k_B/k into a relative bond-length change per kelvin.</summary>
    public const double ExpansionPerMeanSquareDeviation = 1.35;

    /// <summary>Boltzmann's constant, J/K.</summary>
    private const double Boltzmann = 1.380649e-23;

    /// <summary>
    /// The bond force constant k through its bond valence, k = 450·v − 140·(1 − e^(−450·v/140)).  NaN for a valence outside (0, ∞).
    /// </summary>
    public static double ForceConstant(double valence)
    {
        // The negated comparison also rejects NaN, and the IsFinite check rejects +∞, so only a
        // finite positive valence reaches the formula.
        if (!(valence > 0.0) || !double.IsFinite(valence))
        {
            return double.NaN;
        }

        // Example: v = 1 gives 450 − 140·(1 − e^(−3.214)) ≈ 450 − 140·0.9598 ≈ 315.6.
        return ForceConstantA * valence - ForceConstantB * (1.0 - System.Math.Exp(-ForceConstantA * valence / ForceConstantB));
    }

    /// <summary>
    /// The bond's expansion rate [K⁻¹ per Å of bond length]; NaN for a valence outside (0, ∞).
    /// </summary>
    public static double BondExpansionRate(double valence)
    {
        var k = ForceConstant(valence);
        // The k > 0 test also lets a NaN from ForceConstant through as NaN. Example: v = 1, k ≈
        // 315.6, gives 1.35·1.380649e-23/315.6·1e20 ≈ 5.9e-6.
        return k > 0.0 ? ExpansionPerMeanSquareDeviation * Boltzmann / k * 1e20 : double.NaN;
    }

    /// <summary>
    /// The cell's mean linear expansion rate over the bonds of single-occupancy sites with a positive oxidation state, and the cell scaling that
    /// corresponds to moving from <paramref name="fromTemperature"/> to <paramref name="toTemperature"/>; null when no bond qualifies.
    /// </summary>
    public static CellThermalScalingEstimate? Estimate(IEnumerable<ResultsSiteValence> sites, double fromTemperature, double toTemperature)
    {
        ArgumentNullException.ThrowIfNull(sites);
        // Written with negated comparisons so that NaN temperatures also return null rather than a
        // NaN scale.
        if (!(fromTemperature > 0.0) || !(toTemperature > 0.0) || !double.IsFinite(fromTemperature) || !double.IsFinite(toTemperature))
        {
            return null;
        }

        double sum = 0.0;
        int bonds = 0;
        foreach (var site in sites)
        {
            // Only single-occupancy sites with a positive oxidation state contribute.
            if (site.IsMixedSite || !(site.Nox > 0.0))
            {
                continue;
            }

            foreach (var neighbour in site.Neighbors)
            {
                var rate = BondExpansionRate(neighbour.Valence);
                // A skipped bond is not counted either, so it cannot pull the mean toward zero.
                if (double.IsFinite(rate) && neighbour.Distance > 0.0)
                {
                    sum += rate / neighbour.Distance;
                    bonds++;
                }
            }
        }

        // Avoids dividing by zero when no site or neighbour qualified, including an empty
        // sequence.
        if (bonds == 0)
        {
            return null;
        }

        var meanLinearExpansion = sum / bonds;
        // The scale is linear in ΔT. Example: a mean of 5e-6 K⁻¹ from 300 K to 400 K gives 1 +
        // 5e-6·100 = 1.0005.
        return new CellThermalScalingEstimate(meanLinearExpansion, 1.0 + meanLinearExpansion * (toTemperature - fromTemperature), fromTemperature, toTemperature, bonds);
    }

    /// <summary>
    /// 2θ's change under a uniform cell scaling, from sin θ = λ/(2d): requested 2θ equals 114.59155902616465·asin(sin(θ_cif)/scale).
    /// NaN when sin(θ_cif)/scale exceeds 1 in magnitude.
    /// </summary>
    public static double ScaledTwoTheta(double twoTheta, double scale)
    {
        // θ in radians is 2θ·π/360. A scale above 1 lowers sin θ, so an expanded cell moves lines
        // to lower 2θ.
        var sin = System.Math.Sin(twoTheta * System.Math.PI / 360.0) / scale;
        // 114.59155902616465 is 360/π, which turns the asin result back into 2θ in degrees. A zero
        // scale also ends in NaN.
        return System.Math.Abs(sin) > 1.0 ? double.NaN : 114.59155902616465 * System.Math.Asin(sin);
    }
}

/// <summary>
/// The temperature-scaling estimate; the scale factor and the 2θ arithmetic follow from the mean expansion and the two temperatures.
/// </summary>
/// <param name="MeanLinearExpansion">The mean of the bonds' expansion rates divided by their lengths [K⁻¹].</param>
/// <param name="ScaleFactor">Uniform cell scale: 1 + MeanLinearExpansion·(to − from).</param>
/// <param name="FromTemperature">The CIF's measurement temperature, K.</param>
/// <param name="ToTemperature">The experiment temperature, K.</param>
/// <param name="BondCount">The number of site–neighbour bonds that contributed.</param>
public sealed record CellThermalScalingEstimate(
    double MeanLinearExpansion,
    double ScaleFactor,
    double FromTemperature,
    double ToTemperature,
    int BondCount)
{
    public double TemperatureDifference => ToTemperature - FromTemperature;

    /// <summary>The 2θ change for a probe line; from <see cref="CellThermalScaling.ScaledTwoTheta"/> on <see cref="ScaleFactor"/>.</summary>
    public double TwoThetaShift(double twoTheta) => CellThermalScaling.ScaledTwoTheta(twoTheta, ScaleFactor) - twoTheta;

    /// <summary>
    /// A plain-text paragraph of the arithmetic.
    /// </summary>
    public string Describe()
        => FormattableString.Invariant($"The CIF cell was measured at {FromTemperature:0.#} K and the Experimental is at {ToTemperature:0.#} K (ΔT = {TemperatureDifference:+0.#;-0.#} K). ")
           + FormattableString.Invariant($"The bond-valence estimate of the mean linear expansion (Brown, Dabkowski and McCleary 1997, {BondCount} bonds) is {MeanLinearExpansion * 1e6:0.#}×10⁻⁶ K⁻¹: ")
           + FormattableString.Invariant($"the cell would scale by {ScaleFactor:0.#####}, and a reflection at 60° 2θ would move by {TwoThetaShift(60.0):+0.###;-0.###}°. ")
           + "The estimate ignores anisotropy and strain, and is less reliable below room temperature.";
}
