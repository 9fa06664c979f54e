using Pelrenia.Objects.AllCarriers;
using PelreniaMath = Pelrenia.Math;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Forward model of a continuum (white) X-ray background. The X-ray tube produces a continuous
/// bremsstrahlung spectrum rising from a cutoff at the Duane-Hunt limit, and an optional filter
/// (plus the detector's own efficiency) shapes it. Pure physics helpers, kept here (instead of
/// inlined in <see cref="WhiteRadiation"/>) so they are straightforward to test against hand
/// calculations. All wavelengths are in angstroms; the filter edge in angstroms, tau dimensionless.
/// </summary>
public static class WhiteRadiationMath
{
    #region Physics helpers

    /// <summary>Duane-Hunt short-wavelength cutoff of the tube: lambda_min = 12.398 / kV angstroms.</summary>
    public static double DuaneHunt(double voltageKv) => voltageKv > 0.0 ? 12.398 / voltageKv : double.NaN;

    /// <summary>Kramers' law (without absorption/instrument factors): I(lambda) proportional to (lambda/lambdaMin - 1)/lambda^2 for lambda > lambdaMin.</summary>
    public static double KramersWeight(double lambda, double lambdaMin)
    {
        // Zero at and below the cutoff; this also prevents division by a lambdaMin of 0 or less.
        // Example: lambdaMin 0.5 gives weight 1 at lambda 1.0 and 0.75 at lambda 2.0.
        if (lambda <= lambdaMin || lambdaMin <= 0 || lambda <= 0) return 0.0;
        return (lambda / lambdaMin - 1.0) / (lambda * lambda);
    }

    /// <summary>
    /// Filter transmission T(lambda) = exp(-mu(lambda)): mu(lambda) = tauEdge*(lambda/edge)^3 for
    /// lambda >= edge (inclusive of the edge itself) and tauEdge*(lambda/edge)^3*jump for lambda &lt; edge.
    /// No filter (edge or tauEdge &lt;= 0) gives T = 1 (nothing removed).
    /// </summary>
    public static double FilterTransmission(double lambda, double edge, double tauEdge, double jump)
    {
        if (edge <= 0 || tauEdge <= 0) return 1.0;
        double ratio = lambda / edge;
        double mu = tauEdge * ratio * ratio * ratio;
        // Exactly at the edge the jump is not applied. A jump of 0 or less is ignored.
        if (lambda < edge)
        {
            mu *= jump > 0 ? jump : 1.0;
        }
        // Example: with edge 1.0, tau 0.5 and jump 7, lambda 1.2 gives mu 0.864 and T 0.42, while
        // lambda 0.9 gives mu 2.55 and T 0.078.
        return System.Math.Exp(-mu);
    }

    /// <summary>
    /// Detector quantum efficiency proxy: 1 - exp(-k*lambda^3) (an effective
    /// thickness/absorption coefficient k). Returns 1 (full efficiency) when no detector-abs
    /// parameter is given.
    /// </summary>
    public static double DetectorEfficiency(double lambda, double detectorAbs)
    {
        if (detectorAbs <= 0) return 1.0;
        // Example: k 0.5 at lambda 1.0 gives 1 - exp(-0.5) = 0.393.
        return 1.0 - System.Math.Exp(-detectorAbs * lambda * lambda * lambda);
    }

    /// <summary>
    /// Powder-pattern contribution of the continuum background at a single two-theta: Bragg
    /// mapping of the lattice spacing, with the spectral weight being the analytic continuum
    /// intensity at the single wavelength reached (outside the [lambdaMin, lambdaMax] window
    /// contributes 0, never clipped to the edges).
    /// </summary>
    public static double BandShape(double twoThetaDeg, double d, double lambdaMin, double lambdaMax, double intensity, double edge, double tauEdge, double jump, double detectorAbs)
    {
        if (d <= 0 || twoThetaDeg <= 0 || twoThetaDeg >= 180.0 || intensity <= 0) return 0.0;

        double theta = twoThetaDeg * 0.5 * System.Math.PI / 180.0;
        // Bragg's law uses the half angle. Example: d 2.0 at two-theta 30 gives lambda 1.035.
        double lambda = 2.0 * d * System.Math.Sin(theta);
        // The interval is open, so both window limits contribute 0.
        if (lambda <= lambdaMin || lambda >= lambdaMax) return 0.0;

        double weight = intensity
            * KramersWeight(lambda, lambdaMin)
            * FilterTransmission(lambda, edge, tauEdge, jump)
            * DetectorEfficiency(lambda, detectorAbs);
        if (weight <= 0 || double.IsNaN(weight)) return 0.0;

        // This is dlambda/d(two-theta) per degree, which converts the per-wavelength weight into
        // intensity per degree of two-theta.
        double jacobian = d * System.Math.Cos(theta) * (System.Math.PI / 180.0);
        return weight * jacobian;
    }
    #endregion

    #region Pre-evaluated spectrum (one-time discretization)

    /// <summary>Fills <paramref name="lambdas"/>/<paramref name="weights"/> (sized >= n) with the continuum cut into n bins over [lambdaMin, lambdaMax]; returns the number of non-zero bins.</summary>
    public static int GenerateContinuum(double lambdaMin, double lambdaMax, int n, double intensity, double edge, double tauEdge, double jump, double[] lambdas, double[] weights)
    {
        // For a bad n or undersized arrays, 0 is returned and the arrays are left untouched.
        if (n <= 0 || lambdas.Length < n || weights.Length < n) return 0;

        // The floor only moves the bin start. KramersWeight still receives the unfloored
        // lambdaMin, so a lambdaMin of 0 or less yields all-zero weights.
        double lo = System.Math.Max(lambdaMin, 1e-6);
        if (lambdaMax <= lo)
        {
            // Only the first n entries are cleared.
            Array.Clear(lambdas, 0, n);
            Array.Clear(weights, 0, n);
            return 0;
        }

        double dLambda = (lambdaMax - lo) / n;
        int nonZero = 0;
        for (int i = 0; i < n; i++)
        {
            // Bins are sampled at their midpoints. Example: lo 0.5, max 1.5 and n 4 give dLambda
            // 0.25 and a first midpoint of 0.625.
            double lambda = lo + (i + 0.5) * dLambda;
            // Multiplying by dLambda makes each weight a bin integral. Unlike BandShape, no
            // detector efficiency factor is applied here.
            double weight = intensity
                            * KramersWeight(lambda, lambdaMin)
                            * FilterTransmission(lambda, edge, tauEdge, jump)
                            * dLambda;
            lambdas[i] = lambda;
            weights[i] = weight > 0 && !double.IsNaN(weight) ? weight : 0.0;
            if (weights[i] > 0) nonZero++;
        }

        return nonZero;
    }
    #endregion
}
