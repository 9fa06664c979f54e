using Pelrenia.Math.Matrix;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Shape geometry for the size-distribution profile. Shapes without a model give NaN rather
    /// than throwing.
    /// </summary>
    public static class VoigtianSizeDistributionMath
    {
        // FWHM = Scherrer constant (in degrees) × λ / cos(Bragg angle), i.e. the classic Scherrer equation.
        internal const double ScherrerDeg = 18.2378130556208;

        internal const double RadToDeg = 57.29577951308232;

        // Coefficients of the breadth relation used by GaussianBreadth.
        internal const double OliveroB = 4.27679864;
        /// <summary>
        /// OliveroB − OliveroC is exactly 4, so the GaussianBreadth expression is zero when ibV
        /// equals ibL.
        /// </summary>
        internal const double OliveroC = 0.27679864;

        // Tolerance, relative to the metric norms, under which a perpendicular component is taken as zero.
        internal const double AzimuthDegenerateRatio = 1e-09;

        // Integral breadth over FWHM of a Gaussian: √(π / (4 ln 2)).
        internal static readonly double GaussBetaOverFwhm = System.Math.Sqrt(System.Math.PI / (4.0 * System.Math.Log(2.0)));

        // The cosine of the polar angle φ between the main-anisotropy axis [uvw] and [hkl].
        public static double PolarCos(int[] mainUvw, int[] hkl, iMatrix g, iMatrix gs)
        {
            return CrystallographyMethods.CosPhiDirection(mainUvw, hkl, g, gs);
        }

        /// <summary>
        /// The cosine of the azimuthal angle ψ between the secondary-anisotropy axis [Puvw]
        /// and [hkl], both projected perpendicular to the main axis [uvw] under the metric G:
        ///   cosψ = ([hkl]⊥ · [Puvw]⊥) / (|[Puvw]⊥| · |[hkl]⊥|), clamped to [-1, 1].
        ///
        /// Returns NaN when either quadratic form is not strictly positive, or when [Puvw]
        /// is collinear with [uvw].
        ///
        /// Returns 1.0 when [hkl] is collinear with [uvw].
        /// </summary>
        public static double AzimuthCos(int[] mainUvw, int[] secondUvw, int[] hkl, iMatrix g, iMatrix gs)
        {
            double[] u = mainUvw.ToDouble();
            double[] pu = secondUvw.ToDouble();
            // hkl is converted with gs so that all three vectors are measured with the same metric
            // g.
            double[] h = CrystallographyMethods.Direction(hkl, gs);

            double uMetric = CrystallographyMethods.QuadraticForm(u, g);
            double puMetric = CrystallographyMethods.QuadraticForm(pu, g);
            // This is checked first because uMetric is the divisor in ProjectPerpendicular.
            if (uMetric <= 0.0 || puMetric <= 0.0 || double.IsNaN(uMetric) || double.IsNaN(puMetric))
            {
                return double.NaN;
            }

            // [Puvw] ⊥ [uvw] under G
            double[] puPerp = ProjectPerpendicular(pu, u, uMetric, g);
            double puPerpMetric = CrystallographyMethods.QuadraticForm(puPerp, g);
            // The threshold is relative, so the test does not depend on the magnitude of the
            // indices.
            if (puPerpMetric <= AzimuthDegenerateRatio * puMetric)
            {
                return double.NaN; // [Puvw] ∥ [uvw]: azimuth undefined
            }

            // h ⊥ [uvw] under G
            double[] hPerp = ProjectPerpendicular(h, u, uMetric, g);
            double hPerpMetric = CrystallographyMethods.QuadraticForm(hPerp, g);
            // A vanishing perpendicular part of [hkl] returns 1 rather than NaN, so reflections
            // along the main axis still get a value.
            if (hPerpMetric <= 0.0 || double.IsNaN(hPerpMetric) || hPerpMetric <= AzimuthDegenerateRatio * CrystallographyMethods.QuadraticForm(h, g))
            {
                return 1.0; // [hkl] ∥ [uvw]
            }

            double cos = CrystallographyMethods.BilinearForm(puPerp, hPerp, g) / System.Math.Sqrt(puPerpMetric * hPerpMetric);
            // Rounding can push the ratio slightly beyond ±1. The clamp keeps the result a valid
            // cosine.
            if (cos > 1.0) { cos = 1.0; }
            else if (cos < -1.0) { cos = -1.0; }
            return cos;
        }

        // v − (v·z / |z|²) z under metric G — the component of v perpendicular to z.
        private static double[] ProjectPerpendicular(double[] v, double[] z, double zNorm2, iMatrix g)
        {
            double coef = CrystallographyMethods.BilinearForm(v, z, g) / zNorm2;
            return new[] { v[0] - coef * z[0], v[1] - coef * z[1], v[2] - coef * z[2] };
        }

        /// <summary>
        /// True when a and b are collinear (a × b = 0) — including the antiparallel
        /// ±b case. Exact integer arithmetic.
        /// </summary>
        public static bool AreCollinear(int[] a, int[] b)
        {
            // Products are taken as long so that int indices cannot overflow. A zero vector counts
            // as collinear with anything.
            long x = (long) a[1] * b[2] - (long) a[2] * b[1];
            long y = (long) a[2] * b[0] - (long) a[0] * b[2];
            long z = (long) a[0] * b[1] - (long) a[1] * b[0];
            return x == 0L && y == 0L && z == 0L;
        }

        /// <summary>
        /// Volume of the body with semi-axes ax, bx, cz. Returns NaN for shapes without
        /// a model.
        /// </summary>
        public static double Volume(EnumeratorProperty shape, double ax, double bx, double cz)
        {
            switch (shape)
            {
                case EnumeratorProperty.ellips3d:
                    // This is an elliptic cylinder of height 2cz. For example, ax = bx = cz = 1
                    // gives 2π.
                    return System.Math.PI * ax * bx * (2.0 * cz);
                case EnumeratorProperty.ellips2d:
                    // This is a box with full edges 2ax, 2bx and 2cz.
                    return 8.0 * ax * bx * cz;
                case EnumeratorProperty.sphere:
                    // This is an ellipsoid. With all semi-axes 1 the volume is 4.18879.
                    return 4.1887902047863905 * ax * bx * cz; // 4π/3
                default:
                    return double.NaN;
            }
        }

        /// <summary> Ratio of the volume to the projected area of the body along the
        ///           direction (θ, φ); NaN when the shape has no model or the area is not
        ///           positive. </summary>
        public static double SurfaceLength(
            EnumeratorProperty shape, double ax, double bx, double cz, double volume,
            double cosPhi, double sinPhi, double cosTheta, double sinTheta)
        {
            double raw;
            switch (shape)
            {
                case EnumeratorProperty.ellips3d:
                    // Projected area is the side rectangle weighted by |sinφ| plus the end ellipse
                    // weighted by |cosφ|.
                    raw = System.Math.Sqrt(ax * sinTheta * (ax * sinTheta) + bx * cosTheta * (bx * cosTheta)) * 4.0 * cz * System.Math.Abs(sinPhi) + System.Math.PI * ax * bx * System.Math.Abs(cosPhi);
                    break;
                case EnumeratorProperty.ellips2d:
                    raw = 4.0 * ax * bx * System.Math.Abs(cosPhi) + 4.0 * ax * cz * System.Math.Abs(sinPhi) * System.Math.Abs(sinTheta) + 4.0 * bx * cz * System.Math.Abs(cosTheta) * System.Math.Abs(sinPhi);
                    break;
                case EnumeratorProperty.sphere:
                    raw = System.Math.PI * System.Math.Sqrt(cz * sinPhi * (cz * sinPhi) * (ax * sinTheta * (ax * sinTheta) + bx * cosTheta * (bx * cosTheta)) + ax * bx * cosPhi * (ax * bx * cosPhi));
                    break;
                default:
                    return double.NaN;
            }
            if (double.IsNaN(raw) || raw <= 0.0) { return double.NaN; }
            // For example, ellips2d with all semi-axes 1 seen along its axis (cosφ = 1) gives 8 /
            // 4 = 2, the full edge.
            return volume / raw;
        }

        /// <summary>
        /// Volume-weighted mean length ⟨L⟩ of the body along the direction (θ, φ), scaled
        /// by tau. sizeL is used when the direction has no in-plane component and for the
        /// sphere shape.
        /// </summary>
        public static double VolumeWeightedLength(EnumeratorProperty shape, double ax, double bx, double cz,
            double cosPhi, double sinPhi, double cosTheta, double sinTheta, double tau, double sizeL)
        {
            switch (shape)
            {
                case EnumeratorProperty.ellips3d:
                {
                    double tx = System.Math.Abs(cosTheta * sinPhi / ax);
                    double ty = System.Math.Abs(sinTheta * sinPhi / bx);
                    double tz = System.Math.Abs(cosPhi / cz);
                    double r = System.Math.Sqrt(tx * tx + ty * ty);
                    // A direction along the axis has no in-plane component, so sizeL is used
                    // directly.
                    if (r == 0.0) { return tau * sizeL; }
                    double h = r / tz;
                    double e;
                    // For small h the series replaces the closed form, whose terms nearly cancel
                    // there.
                    if (h < 0.01)
                    {
                        double h3 = h * h * h;
                        return tau * (2.0 / tz) * (1.0 - 0.4244131815783876 * h + h3 / 47.12388980384689 + h3 * h * h / 659.7344572538566);
                    }
                    // e is clamped at zero because it is computed before the branch even when h
                    // exceeds 1. Only the r < tz branch uses it, and there h < 1 keeps Asin
                    // defined.
                    e = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - h * h));
                    if (r < tz)
                    {
                        return tau * (2.0 / tz - 8.0 / (System.Math.PI * r) * (-0.6666666666666666 + 0.6666666666666666 * e + h * h * e / 3.0 + h * System.Math.Asin(h)) + 2.0 * tz / (System.Math.PI * r * r) * (h * e / 2.0 - 0.5 * System.Math.Asin(h) + h * h * h * e + 2.0 * h * h * System.Math.Asin(h)));
                    }
                    return tau * (16.0 / (3.0 * System.Math.PI * r) - tz / (2.0 * r * r));
                }
                case EnumeratorProperty.ellips2d:
                {
                    double tx = System.Math.Abs(cosTheta * sinPhi / ax);
                    double ty = System.Math.Abs(sinTheta * sinPhi / bx);
                    double tz = System.Math.Abs(cosPhi / cz);
                    // The largest of tx, ty and tz is the divisor, so every ratio in the bracket
                    // is at most 1. For example, a unit cube along its axis (tx = ty = 0, tz = 1)
                    // gives 2·tau.
                    if (tx >= ty && tx >= tz)
                    {
                        return tau * (2.0 / tx) * (1.0 - ty / (3.0 * tx) - tz / (3.0 * tx) + ty * tz / (6.0 * tx * tx));
                    }
                    if (ty >= tx && ty >= tz)
                    {
                        return tau * (2.0 / ty) * (1.0 - tx / (3.0 * ty) - tz / (3.0 * ty) + tx * tz / (6.0 * ty * ty));
                    }
                    return tau * (2.0 / tz) * (1.0 - tx / (3.0 * tz) - ty / (3.0 * tz) + tx * ty / (6.0 * tz * tz));
                }
                case EnumeratorProperty.sphere:
                    // For example, a sphere of diameter 2 with sizeL 4/3 gives 1.5·tau.
                    return tau * (9.0 / 8.0) * sizeL;
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// Apparent length of an axisymmetric body (length along its axis, transverse
        /// diameter width) seen along a direction at cos φ to the axis. NaN when length
        /// or width is not positive.
        /// </summary>
        public static double RevolutionApparentLength(EnumeratorProperty shape, double length, double width, double cosPhi)
        {
            if (!(length > 0.0) || !(width > 0.0)) { return double.NaN; }
            double a = width / 2.0;
            double halfLength = length / 2.0;
            // The clamp stops a cosPhi slightly beyond ±1 from making the square root NaN.
            double sinPhi = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - cosPhi * cosPhi));
            double volume = Volume(shape, a, a, halfLength);
            // cosTheta = 1 and sinTheta = 0 fix the azimuth, which has no effect because both
            // transverse semi-axes equal a. For example, sphere shape with length = width = 2
            // gives volume 4.18879, surface length 4/3 and result 1.5.
            double lambdaSurface = SurfaceLength(shape, a, a, halfLength, volume, cosPhi, sinPhi, 1.0, 0.0);
            return VolumeWeightedLength(shape, a, a, halfLength, cosPhi, sinPhi, 1.0, 0.0, 1.0, lambdaSurface);
        }

        /// <summary>
        /// Radius of the body along the unit direction (p, q, r): ellips3d
        /// 1/√((p/ax)² + (q/bx)²) clamped at cz/|r|; ellips2d 1/max(|p|/ax, |q|/bx, |r|/cz);
        /// sphere 1/√((p/ax)² + (q/bx)² + (r/cz)²).
        /// </summary>
        public static double ShapeRadius(EnumeratorProperty shape, double ax, double bx, double cz, double p, double q, double r)
        {
            switch (shape)
            {
                case EnumeratorProperty.ellips3d:
                {
                    double tx = p / ax;
                    double ty = q / bx;
                    double inPlane = 1.0 / System.Math.Sqrt(tx * tx + ty * ty);
                    // When r is 0, polar is infinite and Min keeps inPlane. When p and q are 0,
                    // inPlane is infinite and polar is used.
                    double polar = cz / System.Math.Abs(r);
                    return System.Math.Min(inPlane, polar);
                }
                case EnumeratorProperty.ellips2d:
                {
                    return 1.0 / System.Math.Max(System.Math.Abs(p) / ax, System.Math.Max(System.Math.Abs(q) / bx, System.Math.Abs(r) / cz));
                }
                case EnumeratorProperty.sphere:
                {
                    double tx = p / ax;
                    double ty = q / bx;
                    double tz = r / cz;
                    return 1.0 / System.Math.Sqrt(tx * tx + ty * ty + tz * tz);
                }
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// Breadth left from the two convoluted breadths:
        ///   √(4ib_V² − OliveroB·ib_V·ib_L + OliveroC·ib_L²) / 2,
        /// zero when the size breadth ibV does not exceed ibL.
        /// </summary>
        public static double GaussianBreadth(double ibV, double ibL)
        {
            // For example, ibV 2 and ibL 1 give inside = 16 − 8.5536 + 0.2768 = 7.7232 and a
            // result of 1.3895.
            if (ibV <= ibL) { return 0.0; }
            double inside = 4.0 * ibV * ibV - OliveroB * ibV * ibL + OliveroC * ibL * ibL;
            // inside is positive for ibV > ibL in exact arithmetic; this check catches rounding.
            if (inside <= 0.0) { return 0.0; }
            return System.Math.Sqrt(inside) / 2.0;
        }

        /// <summary>
        /// For one direction (θ, φ) of the body and a reflection at cos θBragg: the FWHM
        /// (degrees) from GaussianBreadth, the Scherrer FWHM (degrees) of the size length,
        /// the size length itself and the volume-weighted length. NaN when the geometry
        /// is degenerate (no projected area, θBragg = 90°, tau ≤ 0).
        /// </summary>
        public static (double fwhmGaussian, double fwhmV, double fwhmL, double lengthV)
            ComputeComponentFwhms(EnumeratorProperty shape,
                                    double ax, double bx, double cz,
                                    double cosPhi, double sinPhi, double cosTheta, double sinTheta,
                                    double tau, double lambda, double cosThetaBragg)
        {
            double volume = Volume(shape, ax, bx, cz);
            double lambdaSurface = SurfaceLength(shape, ax, bx, cz, volume, cosPhi, sinPhi, cosTheta, sinTheta);
            // Any of these conditions would divide by zero or give no length, so all four outputs
            // become NaN together.
            if (double.IsNaN(lambdaSurface) || lambdaSurface <= 0.0 || cosThetaBragg <= 0.0 || tau <= 0.0 || double.IsNaN(tau))
            {
                return (double.NaN, double.NaN, double.NaN, double.NaN);
            }
            double sizeL = lambdaSurface / tau;
            // This is computed with tau = 1 and the unscaled surface length, so tau affects only
            // sizeL.
            double volumeWeightedLength = VolumeWeightedLength(shape, ax, bx, cz, cosPhi, sinPhi, cosTheta, sinTheta, 1.0, lambdaSurface);

            // Scherrer FWHM of the size length.
            double fwhmGaussian = ScherrerDeg * lambda / (cosThetaBragg * sizeL);

            double fwhmLorentz = 0.0;
            if (!double.IsNaN(volumeWeightedLength) && volumeWeightedLength > 0.0)
            {
                double lengthV = 1.0 / volumeWeightedLength; // ib_V = 1/⟨L⟩
                double lengthGaussian = 1.0 / (2.0 * sizeL); // ib_L = 1/(2·L)

                double indexV = GaussianBreadth(lengthV, lengthGaussian);
                if (indexV > 0.0)
                {
                    // Converts integral breadth to FWHM using GaussBetaOverFwhm ≈ 1.0645.
                    double betaVoigt = indexV / GaussBetaOverFwhm;
                    fwhmLorentz = RadToDeg * lambda * betaVoigt / cosThetaBragg;
                }
            }

            // Tuple order matters, whatever the element names suggest. The first element carries
            // fwhmLorentz, which stays 0 when GaussianBreadth gives nothing, and the second
            // carries the Scherrer value.
            return (fwhmLorentz, fwhmGaussian, sizeL, volumeWeightedLength);
        }

        /// <summary>
        /// Ratio tau from the standard deviation sd and the weighted mean of the size
        /// distribution: 1 + (sd/mean)² in general; (k + 3)/(k + 2) with k = (mean/sd)²
        /// for the gamma distribution. 1 when sd or mean is not positive.
        /// </summary>
        public static double TauFromSd(EnumeratorProperty distributionType, double sd, double weightedMean)
        {
            // Non-positive or NaN inputs give 1, the value for a distribution with no spread.
            if (double.IsNaN(sd) || sd <= 0.0 || double.IsNaN(weightedMean) || weightedMean <= 0.0)
            {
                return 1.0;
            }
            double cv2 = sd / weightedMean * (sd / weightedMean);
            switch (distributionType)
            {
                // For example, sd equal to the mean gives k = 1 and tau = 4/3; the general branch
                // gives 2.
                case EnumeratorProperty.gamma:
                {
                    double k = 1.0 / cv2;
                    return (k + 3.0) / (k + 2.0);
                }
                default:
                    return cv2 + 1.0;
            }
        }

        /// <summary>
        /// Edge of the cube of that volume; NaN when volume is not positive.
        /// </summary>
        public static double TrueSizeFromVolume(double volume)
        {
            if (volume > 0.0)
            {
                // For example, volume 8 gives 2.
                return System.Math.Pow(volume, 1.0 / 3.0);
            }
            return double.NaN;
        }

        /// <summary>
        /// Upper limit of tau for the shape.
        /// </summary>
        public static double TauCap(EnumeratorProperty shape)
        {
            switch (shape)
            {
                case EnumeratorProperty.sphere:
                    // The cap is 16/9 ≈ 1.778 for the sphere shape and 2 for every other shape.
                    return 16.0 / 9.0;
                default:
                    return 2.0;
            }
        }
    }
}
