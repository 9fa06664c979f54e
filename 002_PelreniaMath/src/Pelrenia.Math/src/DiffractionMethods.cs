using BaseLibrary.Math;

namespace Pelrenia.Math;

/// <summary>
/// Uses Miller indices. The Miller indices form a notation system in crystallography for planes in crystal lattices.
/// </summary>
public static class DiffractionMethods
{
    /// <summary>
    /// Only the first three entries are read, so hkl needs at least three; a new array is returned
    /// and the input is left unchanged.
    /// </summary>
    public static int[] NegativeHKL(this int[] hkl)
    {
        return [-hkl[0], -hkl[1], -hkl[2]];
    }

    /// <summary>
    /// Bragg's law.
    /// </summary>
    public static double Calcule2ThetaBragg(double d, double lambda)
    {
        // When λ/(2d) lies outside [−1, 1], Math.Asin yields NaN, so an unreachable reflection
        // comes back as NaN instead of throwing.
        return 2 * System.Math.Asin(lambda / (2 * d)).Degrees();
    }

    /// <summary>
    /// x is 2θ; at x = 0 the sine is zero and the division gives infinity.
    /// </summary>
    public static double CalculeDBragg(double x, double lambda)
    {
        return lambda / (2 * System.Math.Sin((x / 2).Radians()));
    }

    public static double CalculeDBraggOrNaN(double twoTheta, double lambda)
    {
        // A NaN twoTheta passes these checks, but its sine is NaN and fails the sin > 0 test, so
        // NaN still comes back. Example: 2θ = 90°, λ = 1.5406 gives d = 1.5406 / (2·0.7071) ≈
        // 1.0894.
        if (double.IsNaN(lambda) || lambda <= 0 || twoTheta <= 0 || twoTheta >= 180) return double.NaN;
        // twoTheta·π/360 is θ in radians.
        var sin = System.Math.Sin(twoTheta * System.Math.PI / 360);
        return sin > 0 ? lambda / (2 * sin) : double.NaN;
    }

    public static double Calcule2ThetaBraggOrNaN(double d, double lambda)
    {
        // Zero or negative d, NaN inputs and ratio = 1 all fall outside (0, 1) and return NaN.
        // This matches the open range 0 < 2θ < 180 in CalculeDBraggOrNaN.
        var ratio = lambda / (2 * d);
        return ratio > 0 && ratio < 1 ? 2 * System.Math.Asin(ratio) * 180 / System.Math.PI : double.NaN;
    }

    /// <summary>
    /// Scattering vector magnitude Q [Å⁻¹] from angle 2θ according to Q = 4π·sinθ/λ.
    /// </summary>
    public static double TwoThetaToQ(double twoTheta, double lambda)
    {
        if (lambda <= 0) throw new ArgumentOutOfRangeException(nameof(lambda), "λ deve ser positivo.");
        // Example: 2θ = 90°, λ = 1.5406 gives Q ≈ 12.566·0.7071/1.5406 ≈ 5.768, equal to 2π/d for
        // d ≈ 1.0894.
        return 4 * System.Math.PI * System.Math.Sin((twoTheta / 2).Radians()) / lambda;
    }

    public static double PsiDeg(double twoThetaDeg, double omegaDeg)
    {
        // In the symmetric case ω = θ, ψ is zero.
        return twoThetaDeg / 2 - omegaDeg;
    }

    /// <summary>
    /// Reciprocal-space scattering vector components, follows the Bragg-Brentano approach.
    /// In degrees, omega = theta − psi.
    /// </summary>
    public static (double qx, double qz) ScatteringVector(double twoThetaDeg, double omegaDeg, double lambda)
    {
        if (lambda <= 0) throw new ArgumentOutOfRangeException(nameof(lambda), "λ deve ser positivo.");
        var k = 2 * System.Math.PI / lambda;
        var omega = omegaDeg.Radians();
        // Despite its name, this holds the exit angle 2θ − ω, not 2θ.
        var twoTheta = (twoThetaDeg - omegaDeg).Radians();
        // With ω = θ the cosines cancel, so qx = 0 and qz = 2k·sinθ = 4π·sinθ/λ, the same value
        // TwoThetaToQ gives.
        return (
            qx: k * (System.Math.Cos(twoTheta) - System.Math.Cos(omega)),
            qz: k * (System.Math.Sin(twoTheta) + System.Math.Sin(omega)));
    }

    /// <summary>
    /// Convert an XRD line position to the equivalent position at the reference wavelength.
    /// </summary>
    public static double GetEquivalentXRadiationLine(double x, double lambdaRef, double lambda)
    {
        // Keeps d fixed: sinθref = sinθ·λref/λ. If that exceeds 1 the line has no position at λref
        // and Asin returns NaN.
        return (2 * System.Math.Asin(System.Math.Sin((x / 2).Radians()) * lambdaRef / lambda)).Degrees();
    }

    /// <summary>
    /// Shift of the Kα2 line relative to the Kα1 line at 2θ.
    /// </summary>
    public static double KAlpha2DoubletShift(double twoTheta, double lambda1, double lambda2)
    {
        // Kα2 sits where sinθ2 = sinθ1·λ2/λ1. Example: λ1 = 1.54056, λ2 = 1.54439, 2θ = 90° gives
        // a shift of about 0.285°.
        var t = lambda2 / lambda1 * System.Math.Sin((twoTheta / 2).Radians());
        // Clamping puts unreachable lines at 2θ = 180, so the shift becomes 180 − twoTheta instead
        // of NaN.
        if (t > 1)
            t = 1;
        return (2 * System.Math.Asin(t)).Degrees() - twoTheta;
    }

    /// <summary>
    /// Kα2 line elimination by Rachinger's method.
    /// </summary>
    public static double[] RachingerStripKAlpha2(double[] x, double[] y, double lambda1, double lambda2, double intensityRatio = 0.5)
    {
        // x is scanned left to right with i carried between iterations, so positions are expected
        // in ascending order. intensityRatio scales the corrected Kα1 profile to give the Kα2 part
        // subtracted.
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(y);
        if (x.Length != y.Length) throw new ArgumentException("x e y devem ter o mesmo comprimento.", nameof(y));

        var nop = x.Length;
        var yC = new double[nop];
        // Empty input returns an empty array without calling the helpers.
        if (nop == 0) return yC;

        var xinit = x[0];
        var i = 0;
        for (var k = 0; k < nop; k++)
        {
            // xc is the Kα1 position whose Kα2 companion falls on x[k].
            var xc = x[k] - KAlpha2DoubletShift(x[k], lambda1, lambda2);

            // Below the first sample there is no corrected intensity to subtract, so the raw value
            // is kept.
            if (xc <= xinit)
            {
                yC[k] = y[k];
                continue;
            }

            NumericMethods.GetIndexX(ref x, ref xc, ref i);

            // When xc falls in the interval ending at x[k], interpolation would need yC[k] itself.
            // Solving y[k] = yC[k] + r·((1 − t)·yC[k−1] + t·yC[k]) for yC[k] gives the expression
            // below.
            if (i >= k - 1)
            {
                var width = x[k] - x[k - 1];
                // Duplicate positions give zero width; t = 0 then uses yC[k−1] alone.
                var t = width > 0 ? (xc - x[k - 1]) / width : 0;
                yC[k] = (y[k] - intensityRatio * (1 - t) * yC[k - 1]) / (1 + intensityRatio * t);
                continue;
            }

            // Both yC[i] and yC[i + 1] are already final here, because i + 1 < k.
            var yInterpC = NumericMethods.Interpolation(ref x[i], ref yC[i], ref x[i + 1], ref yC[i + 1], ref xc);
            yC[k] = y[k] - intensityRatio * yInterpC;
        }

        return yC;
    }

    /// <summary>
    /// Radius of the Ewald sphere in reciprocal space, fixed by the X-ray wavelength (1/λ) [Å⁻¹].
    /// </summary>
    public static double EwaldRadius(double lambda)
    {
        if (lambda <= 0) throw new ArgumentOutOfRangeException(nameof(lambda), "λ deve ser positivo.");
        // Example: λ = 1.5406 gives about 0.649.
        return 1 / lambda;
    }

    /// <summary>
    /// Distance [Å⁻¹] from a reciprocal lattice point P = 2π·h to the Ewald sphere that intercepts the wavevector S = λ⁻¹·normalize(beam) at −S.
    /// </summary>
    public static double EwaldDistance(Point3D point, Point3D beam, double lambda)
    {
        var radius = EwaldRadius(lambda);
        // Zero means the point lies on the sphere; negative values are inside it, positive values
        // outside.
        return (point + beam.Normalize() * radius).Length() - radius;
    }

    /// <summary>
    /// Sample-rotation angles φ, in radians and in (−π, π], at which a reciprocal lattice point P = 2π·h crosses the Ewald sphere S = λ⁻¹·normalize(beam) while the sample rotates about the goniometer axis and the source direction stays fixed.
    /// </summary>
    /// <remarks>
    /// The Rodrigues rotation about the unit axis k of angle φ gives R(φ)P = P·cosφ + (k×P)·sinφ + k·k·P(1−cosφ).
    /// The equation | S + R(φ)P | = |S| reduces, after squaring and collecting terms, to
    /// A·cosφ + B·sinφ = C
    /// with the coefficients A = (S·P) − (S·k)·(k·P), B = S·(k×P) and C = −λ·|P|²/2 − (S·k)·(k·P).
    /// Writing A·cosφ + B·sinφ = √(A² + B²)·cos(φ − φ₀) with φ₀ = atan2(B, A) gives
    /// cos(φ − φ₀) = C/√(A² + B²),
    /// solved for the two crossing angles by φ = φ₀ ± acos(C/√(A² + B²)).
    /// </remarks>
    public static double[] EwaldCrossingAngles(Point3D point, Point3D axis, Point3D beam, double lambda)
    {
        if (lambda <= 0) throw new ArgumentOutOfRangeException(nameof(lambda), "λ deve ser positivo.");
        var k = axis.Normalize();
        var s = beam.Normalize();
        var sDotK = GeometryMethods.Dot(s, k); var kDotP = GeometryMethods.Dot(k, point);
        var A = GeometryMethods.Dot(s, point) - sDotK * kDotP;
        var B = GeometryMethods.Dot(s, GeometryMethods.Cross(k, point));
        // Because s is a unit vector, |s/λ + R(φ)P|² = 1/λ² reduces to s·R(φ)P = −λ|P|²/2, which
        // is where the factor λ comes from.
        var C = -lambda * GeometryMethods.Dot(point, point) / 2 - sDotK * kDotP;
        var radius = System.Math.Sqrt(A * A + B * B);
        // A and B are both zero when the point lies on the rotation axis; it then never moves, so
        // no isolated crossing exists.
        if (radius == 0 || System.Math.Abs(C) > radius)
            return []; // Ewald sphere and reciprocal lattice point do not intercept.
        var phi0 = System.Math.Atan2(B, A);
        // The clamp only absorbs rounding when |C| equals radius to within floating-point error.
        var dPhi = System.Math.Acos(System.Math.Clamp(C / radius, -1, 1));
        if (dPhi == 0) return [WrapAngle(phi0)]; // The reciprocal vertex lies exactly on the Ewald sphere.
        var low = WrapAngle(phi0 - dPhi);
        var high = WrapAngle(phi0 + dPhi);
        // Wrapping can reverse the order, so the pair is sorted ascending.
        return low <= high ? [low, high] : [high, low];
    }

    private static double WrapAngle(double angle)
    {
        // IEEERemainder returns values in [−π, π]; the next line moves −π to π.
        angle = System.Math.IEEERemainder(angle, 2 * System.Math.PI);
        return angle <= -System.Math.PI ? angle + 2 * System.Math.PI : angle; // In (−π, π].
    }

    /// <summary>
    /// Debye–Scherrer conic section for a single Bragg condition with a randomly oriented crystal set.
    /// </summary>
    public static (double c3, double c2, double c1) DebyeScherrerRing(double lambda, double twoTheta)
    {
        if (lambda <= 0) throw new ArgumentOutOfRangeException(nameof(lambda), "λ deve ser positivo.");
        var theta = (twoTheta / 2).Radians();
        // This radius is 1/d. Example: 2θ = 90°, λ = 1.5406 gives about 0.918. c3 has the same
        // −λ·r²/2 form as C in EwaldCrossingAngles.
        var radius = 2 * System.Math.Sin(theta) / lambda;
        return (c3: -lambda * radius * radius / 2, c2: radius * System.Math.Cos(theta), c1: radius);
    }

    /// <summary>
    /// Radius of the reciprocal sphere.
    /// </summary>
    public static double ReciprocalSphereRadius(int pointCount, double cellVolume, double lambda)
    {
        if (pointCount <= 0) throw new ArgumentOutOfRangeException(nameof(pointCount), "O numero de pontos deve ser positivo.");
        if (cellVolume <= 0) throw new ArgumentOutOfRangeException(nameof(cellVolume), "O volume deve ser positivo.");
        // cbrt(3N/(4πV)) is the radius of a sphere holding N points that each take up 1/V. The cap
        // 2/λ is the Ewald sphere diameter. Example: N = 1000, V = 100, λ = 1.5406 gives cbrt ≈
        // 1.337, so 1.298 is returned.
        return System.Math.Min(2 * EwaldRadius(lambda), System.Math.Cbrt(3.0 * pointCount / (4 * System.Math.PI * cellVolume)));
    }

    /// <summary>
    /// Bragg path difference [Å] for (hkl) planes separated by d, θ = Bragg angle in degrees.
    /// </summary>
    public static double BraggPathDifference(double d, double theta)
    {
        // At a Bragg reflection this equals nλ.
        return 2 * d * System.Math.Sin(theta.Radians());
    }

    /// <summary>
    /// Interference function for n (hkl) planes with phase difference φ.
    /// </summary>
    public static double PlanesInterference(int n, double phi)
    {
        if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n), "O numero de planos deve ser positivo.");
        var denominator = System.Math.Sin(phi / 2);
        // Near φ = 0 (mod 2π) the ratio tends to its limit n². The cast to double keeps large n
        // from overflowing int.
        if (System.Math.Abs(denominator) < 1e-12) return n * (double)n;
        var numerator = System.Math.Sin(n * phi / 2);
        return numerator * numerator / (denominator * denominator);
    }

    /// <summary>
    /// Convert Miller Indices to relative atom position.
    /// </summary>
    public static double[] HKLToRelativePoint(int[] hkl)
    {
        var relativePoint = new double[hkl.Length];
        for (var i = 0; i < hkl.Length; i++)
            relativePoint[i] = 1.0 / hkl[i];
        return relativePoint;
    }

    /// <summary>
    /// Convert a plane with Miller Indices and cell parameters to an absolute position.
    /// </summary>
    public static double[] PlaneToAboslutePoint(int[] hkl, double a, double b, double c)
    {
        return [hkl[0] * a, hkl[1] * b, hkl[2] * c];
    }

    /// <summary>
    /// Peak shift as a polynomial in tan θ.
    /// </summary>
    public static double ShiftPolynomialTan(double xPeak, double[] dNodes)
    {
        var shift = 0.0;
        for (var m = 0; m < dNodes.Length; m++)
            shift += dNodes[m] * System.Math.Pow(System.Math.Tan((xPeak / 2).Radians()), m - 1);
        return shift;
    }

    /// <summary>
    /// Sample displacement peak shift in degrees.
    /// </summary>
    public static double Displacement(double xPeak, double d)
    {
        return (-2 * d * System.Math.Cos((xPeak / 2).Radians())).Degrees();
    }

    /// <summary>
    /// Effective divergence limited by the sample length.
    /// </summary>
    public static double FlatSpecimenEffectiveDivergenceDeg(double xPeak, double alphadivDeg, double lsample)
    {
        // NaN lsample means no sample-length limit.
        if (double.IsNaN(lsample)) return alphadivDeg;
        return System.Math.Min(alphadivDeg, (lsample * System.Math.Sin((xPeak / 2).Radians())).Degrees());
    }

    /// <summary>
    /// Flat-specimen aberration limit in degrees.
    /// </summary>
    public static double FlatSpecimenLimitDeg(double xPeak, double alphadivDeg, double lsample)
    {
        var effectiveDivergenceDeg = FlatSpecimenEffectiveDivergenceDeg(xPeak, alphadivDeg, lsample);
        return -1 / (2 * System.Math.Tan((xPeak / 2).Radians()) / effectiveDivergenceDeg.IntPow(2)).Degrees();
    }

    /// <summary>
    /// Displacement function (one third of the flat-specimen limit).
    /// </summary>
    public static double FlatSpecimenShiftDeg(double xPeak, double alphadivDeg, double lsample)
    {
        return FlatSpecimenLimitDeg(xPeak, alphadivDeg, lsample) / 3;
    }

    /// <summary>
    /// Capillary mode displacement.
    /// </summary>
    public static double DisplacementCapillary(double xPeak, double dL, double dV)
    {
        return (System.Math.Asin(dL * System.Math.Sin(xPeak.Radians())) - System.Math.Asin(dV * System.Math.Cos(xPeak.Radians()))).Degrees();
    }

    /// <summary>
    /// Capillary peak shift as a function of μR.
    /// </summary>
    public static double ShiftCapillaryMu(double xPeak, double muR)
    {
        // muR = 0 gives zero shift, because the prefactor is proportional to muR.
        return 2 * (3.3e-05 * muR) * System.Math.Pow(xPeak / 2, 1.168 - 0.22 * muR + 0.0168 * System.Math.Pow(muR, 2)) * System.Math.Pow(90 - xPeak / 2, 1.155 + 0.2054 * muR - 0.00224 * System.Math.Pow(muR, 2));
    }

    /// <summary>
    /// LP - Lorentz polarization or polarization (Pk) and Lorentz (L) factor.
    /// </summary>
    public static double LPFactor(double xPeak, double TwoThetaMono, double pk)
    {
        return 2 * (1 - (1 - pk) * 0.5 + (1 - pk) * 0.5 * System.Math.Pow(System.Math.Cos((xPeak.Radians())), 2) * System.Math.Pow(System.Math.Cos((TwoThetaMono.Radians())), 2)) / (8 * (1 + System.Math.Pow(System.Math.Cos((TwoThetaMono.Radians())), 2)) * System.Math.Pow(System.Math.Sin((xPeak / 2).Radians()), 2) * System.Math.Cos((xPeak / 2).Radians()));
    }

    /// <summary>
    /// LP factor with the cosine of the monochromator angle 2θmono given directly.
    /// </summary>
    public static double LPFactorCos(double xPeak, double monoCos, double pk)
    {
        var cosSquared = monoCos * monoCos;
        // Must stay equal to LPFactor with monoCos = cos(2θmono).
        return 2 * (1 - (1 - pk) * 0.5 + (1 - pk) * 0.5 * System.Math.Pow(System.Math.Cos((xPeak.Radians())), 2) * cosSquared) / (8 * (1 + cosSquared) * System.Math.Pow(System.Math.Sin((xPeak / 2).Radians()), 2) * System.Math.Cos((xPeak / 2).Radians()));
    }

    /// <summary>
    /// Absorption factor in sample.
    /// </summary>
    public static double Absorption(double xPeak, double alpha, double muT, double aL, double aB, bool isVariableSlit)
    {
        double k;
        if (isVariableSlit)
            k = System.Math.Sin((xPeak / 2).Radians());
        else
            k = 1;
        // Branch order sets precedence: aL first, then alpha with muT, alpha alone, muT alone. NaN
        // marks a parameter as not given; with none given only k is returned.
        if (!double.IsNaN(aL))
        {
            return k * aL * System.Math.Pow(System.Math.Cos((xPeak / 2).Radians()), 2) + aB * System.Math.Pow(System.Math.Sin((xPeak / 2).Radians()), 2);
        }
        if (!double.IsNaN(alpha) && !double.IsNaN(muT))
        {
            return k * (1 - System.Math.Exp(-muT * (1 / System.Math.Sin(alpha.Radians()) + 1 / System.Math.Sin((xPeak - alpha).Radians())))) * 2 / (1 + System.Math.Sin(alpha.Radians()) / System.Math.Sin((xPeak - alpha).Radians()));
        }
        if (!double.IsNaN(alpha))
        {
            // With alpha = θ the ratio term becomes 2/(1 + 1) = 1.
            return k * 2 / (1 + System.Math.Sin(alpha.Radians()) / System.Math.Sin((xPeak - alpha).Radians()));
        }
        if (!double.IsNaN(muT))
        {
            // The exponent uses a total path of 2t/sinθ, in through the layer and back out.
            return k * (1 - System.Math.Exp(-muT * 2 / System.Math.Sin((xPeak / 2).Radians())));
        }
        return k;
    }

    /// <summary>
    /// Surface roughness correction after Suortti.
    /// </summary>
    public static double SurfaceRoughnessSuortti(double xPeak, double p, double q)
    {
        var t = System.Math.Sin((xPeak / 2).Radians());
        // Divided by the value at sinθ = 1, so the correction is exactly 1 at 2θ = 180°.
        return (p + (1 - p) * System.Math.Exp(-q / t)) / (p + (1 - p) * System.Math.Exp(-q));
    }

    /// <summary>
    /// Surface roughness correction after Pitschke.
    /// </summary>
    public static double SurfaceRoughnessPitschke(double xPeak, double p, double q)
    {
        var t = System.Math.Sin((xPeak / 2).Radians());
        var pq = p * q;
        // Same normalization: at sinθ = 1 numerator and denominator coincide.
        return (1 - pq * (1 - q) - pq / t * (1 - q / t)) / (1 - 2 * pq * (1 - q));
    }

    private static (double BelowRadians, double AboveRadians) SpillOverEdgeAngles(double xPeak, double radius, double length)
    {
        var x = (xPeak / 2).Radians();
        // Half the sample length projected across and along the beam; the returned angles run from
        // the source at distance radius to the nearer and farther sample ends.
        var lateral = length / 2 * System.Math.Sin(x);
        var longitudinal = length / 2 * System.Math.Cos(x);
        return (System.Math.Atan2(lateral, radius - longitudinal), System.Math.Atan2(lateral, radius + longitudinal));
    }

    public static double SpillOverLinearRaw(double xPeak, double radius, double length, double divergence)
    {
        // Capped at 1, full illumination.
        return System.Math.Min(1, length * System.Math.Sin((xPeak / 2).Radians()) / (radius * divergence.Radians()));
    }

    public static double SpillOverExactRaw(double xPeak, double radius, double length, double divergence)
    {
        var alpha = divergence.Radians() / 2;
        var (betaBelow, betaAbove) = SpillOverEdgeAngles(xPeak, radius, length);
        // alpha is half the divergence; each beam half is clipped at its edge angle, so the result
        // stays in [0, 1] for non-negative edge angles.
        return (System.Math.Min(alpha, betaBelow) + System.Math.Min(alpha, betaAbove)) / (2 * alpha);
    }

    public static double SpillOverTrapezoidalRaw(double xPeak, double radius, double length, double divergence, double edge)
    {
        var alpha = divergence.Radians();
        var e = edge.Radians();
        var (betaBelow, betaAbove) = SpillOverEdgeAngles(xPeak, radius, length);
        return SpillOverTrapezoidalCumulative(betaBelow, alpha, e) + SpillOverTrapezoidalCumulative(betaAbove, alpha, e);
    }

    private static double SpillOverTrapezoidalCumulative(double phi, double alpha, double e)
    {
        // The profile has a flat top of width α − e and linear ramps of width e. Its area is α, so
        // each side's cumulative reaches 0.5. With e = 0 the middle branch is never reached, since
        // rampEnd equals (α + e)/2.
        var rampEnd = (alpha - e) / 2;
        if (phi <= rampEnd) return phi / alpha;
        if (phi >= (alpha + e) / 2) return 0.5;
        return (phi - (phi - rampEnd) * (phi - rampEnd) / (2 * e)) / alpha;
    }

    public static double SpillOverGaussianRaw(double xPeak, double radius, double length, double divergence)
    {
        // With this σ, exp(−x²/σ²) falls to half at x = ±divergence/2. Each erf term tends to 1,
        // so an unclipped beam gives 1.
        var sigma = divergence.Radians() / (2 * System.Math.Sqrt(System.Math.Log(2))); // The divergence is the source FWHM.
        var (betaBelow, betaAbove) = SpillOverEdgeAngles(xPeak, radius, length);
        return 0.5 * (SpecialFunctions.Erf(betaBelow / sigma) + SpecialFunctions.Erf(betaAbove / sigma));
    }

    /// <summary>
    /// Geometric sample spill-over in the linear approximation, normalized at 2θ = 180°.
    /// </summary>
    public static double SpillOverLinear(double xPeak, double radius, double length, double divergence)
    {
        // At 2θ = 180° sinθ = 1 and the footprint is largest, so the result is relative to that
        // value.
        return SpillOverLinearRaw(xPeak, radius, length, divergence) / SpillOverLinearRaw(180, radius, length, divergence);
    }

    /// <summary>
    /// Geometric sample spill-over for an edge-clipped rectangular divergence beam, normalized at 2θ = 180°.
    /// </summary>
    public static double SpillOverExact(double xPeak, double radius, double length, double divergence)
    {
        return SpillOverExactRaw(xPeak, radius, length, divergence) / SpillOverExactRaw(180, radius, length, divergence);
    }

    /// <summary>
    /// Geometric sample spill-over for an edge-clipped trapezoidal divergence beam, normalized at 2θ = 180°.
    /// </summary>
    public static double SpillOverTrapezoidal(double xPeak, double radius, double length, double divergence, double edge)
    {
        return SpillOverTrapezoidalRaw(xPeak, radius, length, divergence, edge) / SpillOverTrapezoidalRaw(180, radius, length, divergence, edge);
    }

    /// <summary>
    /// Geometric sample spill-over for an edge-clipped Gaussian divergence beam, normalized at 2θ = 180°.
    /// </summary>
    public static double SpillOverGaussian(double xPeak, double radius, double length, double divergence)
    {
        return SpillOverGaussianRaw(xPeak, radius, length, divergence) / SpillOverGaussianRaw(180, radius, length, divergence);
    }
    
    public static double SabineAL(double muR)
    {
        return 2 * (SpecialFunctions.BesselI0(2 * muR) - SpecialFunctions.StruveL0(2 * muR) - (SpecialFunctions.BesselI1(2 * muR) - SpecialFunctions.StruveL1(2 * muR)) / (2 * muR));
    }

    public static double SabineAB(double muR)
    {
        return (SpecialFunctions.BesselI1(4 * muR) - SpecialFunctions.StruveL1(4 * muR)) / (2 * muR);
    }

    /// <summary>
    /// Ellipsoidal distribution (0 <= phi <= pi/2), averaged over the given cos φ values.
    /// </summary>
    public static double Ellipsoidal(double[] cosPhi, double tau)
    {
        var gsum = 0.0;
        for (var i = 0; i < cosPhi.Length; i++)
        {
            gsum += EllipsoidalEquation(cosPhi[i], tau);
        }
        // An empty cosPhi gives 0/0 = NaN. With tau = 1 every term is 1, as in MarchDollase.
        return gsum / cosPhi.Length;
    }

    public static double EllipsoidalEquation(double cosPhi, double tau)
    {
        return 1 / System.Math.Sqrt(1 + (System.Math.Pow(tau, 2) - 1) * System.Math.Pow(cosPhi, 2));
    }

    /// <summary>
    /// March Dollase model (0 <= phi <= pi/2), averaged over the given cos φ values.
    /// </summary>
    public static double MarchDollase(double[] cosPhi, double tau)
    {
        var gsum = 0.0;
        for (var i = 0; i < cosPhi.Length; i++)
        {
            gsum += MarchDollaseEquation(cosPhi[i], tau);
        }
        return gsum / cosPhi.Length;
    }

    public static double MarchDollaseEquation(double cosPhi, double tau)
    {
        return System.Math.Pow(System.Math.Pow(tau * cosPhi, 2) + (1 - System.Math.Pow(cosPhi, 2)) / tau, -1.5);
    }

    /// <summary>
    /// Pseudo-Voigt profile.
    /// </summary>
    public static double psVoigt(double x, double fwhm, double eta)
    {
        // Both components have unit area, so any eta keeps unit area.
        return eta * Lorentz(x, fwhm) + (1 - eta) * Gaussian(x, fwhm);
    }

    /// <summary>
    /// Peak height of the pseudo-Voigt profile (at x = 0).
    /// </summary>
    public static double psVoigtPeakHeight(double fwhm, double eta)
    {
        return psVoigt(0, fwhm, eta);
    }

    /// <summary>
    /// Integrated area of a pseudo-Voigt profile from its peak height.
    /// </summary>
    public static double psVoigtAreaFromHeight(double height, double fwhm, double eta)
    {
        if (fwhm <= 0) return 0;
        // Example: fwhm = 1 gives 0.939 for eta = 0 and 0.637 for eta = 1.
        var peak = psVoigtPeakHeight(fwhm, eta);
        // The negated test also rejects NaN.
        if (!(peak > 0)) return 0;
        return height / peak;
    }

    public static double Gaussian(double x, double fwhm)
    {
        return 2 * System.Math.Sqrt(System.Math.Log(2) / System.Math.PI) / fwhm * System.Math.Exp(-4 * System.Math.Log(2) * System.Math.Pow(x / fwhm, 2));
    }

    public static double Lorentz(double x, double fwhm)
    {
        return 2 / (System.Math.PI * fwhm) / (1 + 4 * System.Math.Pow(x / fwhm, 2));
    }

    public static double CylinderVolume(double H, double D)
    {
        return System.Math.PI * System.Math.Pow(D, 2) * H / 4;
    }

    /// <summary>
    /// Diameter to height ratio of the cylinder.
    /// </summary>
    public static double CylinderTanSigma(double H, double D)
    {
        return D / H;
    }

    /// <summary>
    /// Calculates the length of the cylinder along a direction at angle phi to its axis.
    /// </summary>
    public static double CylinderLength(double H, double D, double cosPhi)
    {
        var z = CylinderTanSigma(H, D);
        // k is |tan φ|. Directions with tan φ ≤ D/H leave through the end faces, the others
        // through the side wall. cosPhi = 0 gives NaN.
        var k = System.Math.Sqrt(1 / System.Math.Pow(cosPhi, 2) - 1);
        if (k <= z)
            return H / cosPhi;
        return D / (k * cosPhi);
    }

    public static string? GetLaueString(byte laue)
    {
        // Codes outside 0–10 give null.
        return laue switch
        {
            0 => "-1",
            1 => "2/m",
            2 => "mmm",
            3 => "4/m",
            4 => "4/mmm",
            5 => "-3",
            6 => "-3m",
            7 => "6/m",
            8 => "6/mmm",
            9 => "m-3",
            10 => "m-3m",
            _ => null
        };
    }
}
