using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;
using System.Numerics;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Kernel type for the FPA "tube with tails" profile: a uniform source of
    /// width <c>W</c> (in degrees) plus two exponential tails of decay
    /// constants <c>Tl</c> and <c>Tr</c> (degrees) and common tail amplitude <c>A</c>.
    ///
    /// Kernel value at deviation eps (degrees):
    ///     K(eps) = rect(eps / W)
    ///          + A * exp(eps / Tl)    for eps &lt;  0
    ///          + A * exp(-eps / Tr)   for eps &gt;= 0
    /// Total area = W + A * (Tl + Tr).
    /// <c>W &gt; 0</c> is required.
    /// </summary>
    public class TubeTailsExp : AxShapeFPABase
    {
        #region === Parameter metadata ===

        private static PropertyType[][] _parametersType = [
            new PropertyType[]{ PropertyType.NUMBER_DOUBLE, PropertyType.NUMBER_DOUBLE, PropertyType.NUMBER_DOUBLE, PropertyType.NUMBER_DOUBLE },
            new PropertyType[]{ PropertyType.NUMBER_DOUBLE_SL }];

        private static string[][] _parameterIdentifier = [
            new string[]{ "Wm", "Tl", "Tr", "A" },
            new string[]{ "strAlias" }];

        /// <summary>
        /// Wm has a positive floor of 1e-12 because Support rejects a width &lt;= 0. The tails and
        /// A may be zero.
        /// </summary>
        private static (int, object, bool)[][] _parameterMin = [
            new[]{ (0, (object)1e-12, false), (1, (object)0.0,  true), (2, (object)0.0,  true), (3, (object)0.0, true) },
            new[]{ (0, (object)1e-12, true) }];

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        #endregion

        #region === Property metadata ===

        private static PropertyType[] _propertyTypes = [
            PropertyType.BOOLEAN,          PropertyType.RangeType,        PropertyType.NUMBER_DOUBLE, PropertyType.NUMBER_DOUBLE ];

        private static string[] _propertyNames = [
            "CanCalculateBefore",  "XTickType", "BeginX", "EndX" ];

        /// <summary>
        /// Defaults are keyed by index into _propertyNames. XTickType (index 1) has none.
        /// </summary>
        private static (int, object)[] _propertyDefault = [
            (0, true), (2, -10d), (3, 10d)  ];

        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        public override bool CanFFTSpace => true;
        public override bool CanRealSpace => true;
        protected override bool? SpaceDefault => true;

        #endregion

        /// <summary>
        /// Number of grid samples the kernel is pre-sampled on.
        /// </summary>
        private const int FineGridPoints = 2049;

        /// <summary>
        /// Oversample factor used inside the lever-rule deposit. Increasing
        /// this smooths the kernel further at the cost of more
        /// evaluations per call.
        /// </summary>
        private const int Oversample = 8;

        public TubeTailsExp(ObjectFields fields, Enumerators.ProfileLevel level) : base(fields, level) { }

        // ===================================================================
        // RA CALCULATION
        // ===================================================================

        private void ReadParams(CarrierExperimental carrierExp, CarrierReflection carrierRef,
            out double wmDeg, out double tauLDeg, out double tauRDeg, out double h)
        {
            double Wm, tauL, tauR, hCand;
            if (CanCalculateBefore)
            {
                Wm = this.dParameters[0];
                tauL = this.dParameters[1];
                tauR = this.dParameters[2];
                hCand = this.dParameters[3];

            }
            else
            {
                Wm = this.pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                tauL = this.pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                tauR = this.pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                hCand = this.pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            }

            double Rg = carrierExp.DiffractometerRadius;
            bool validRg = !double.IsNaN(Rg) && Rg != 0.0;
            // A nonzero DiffractometerRadius turns the lengths Wm, Tl, Tr into angles (length /
            // Rg, in radians) before the conversion to degrees. A NaN or zero radius makes them
            // radians as given. For example, Wm = 1 with Rg = 200 gives 0.005 rad, about 0.2865°.
            // A stays unconverted.
            wmDeg = validRg ? (Wm / Rg) * (180.0 / System.Math.PI) : Wm * (180.0 / System.Math.PI);
            tauLDeg = validRg ? (tauL / Rg) * (180.0 / System.Math.PI) : tauL * (180.0 / System.Math.PI);
            tauRDeg = validRg ? (tauR / Rg) * (180.0 / System.Math.PI) : tauR * (180.0 / System.Math.PI);
            h = hCand;
        }
        /// <summary>
        /// Build a cached real-space kernel on a fixed 2049-sample
        /// grid spanning the kernel support plus 4% padding on each side.
        /// </summary>
        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (!double.IsNaN(info.H)) info.H = double.NaN;

            ReadParams(carrierExp, carrierRef, out double wmDeg, out double tauLDeg, out double tauRDeg, out double h);

            // The reuse fingerprint includes xPeak, so a cached shape is only reused for the same
            // peak position as well as the same converted widths and A.
            Span<double> paramsThis = stackalloc double[] { wmDeg, tauLDeg, tauRDeg, h, info.xPeak };
            bool shapeChanged = info.ShapeInputsChanged(paramsThis) ||
              ((IExecutionContext)this.pools).DisableShapeReuse;
            // OR-assigned so a change flagged earlier in the same pass is not cleared here.
            info.AxShapeChanged |= shapeChanged;




            // A non-false SpaceToCalcule (null counts too) with radiation present selects the
            // Fourier path, so the real-space cache is dropped and CalculeProfileNC returns 0.
            if ((this.SpaceToCalcule != false && carrierExp.carrierRad != null && carrierExp.carrierRad.Count > 0))
            {
                info.AxShape = null;
                return;
            }

            // Reuse requires both unchanged inputs and a cache sized to FineGridPoints. A buffer
            // of another length always triggers a rebuild.
            if (!shapeChanged && info.HasAxShape(FineGridPoints))
                return;

            var (kL, kR) = TubeTailsExpMath.Support(wmDeg, tauLDeg, tauRDeg);
            // Support returns NaN for a nonpositive or NaN width. No shape is then cached rather
            // than a grid built over an invalid interval.
            if (double.IsNaN(kL) || kR <= kL)
            {
                info.AxShape = null;
                return;
            }

            double W = kR - kL;
            double pad = 0.04 * W; // 4% padding beyond the support on each side.

            double x0 = kL - pad; double x1 = kR + pad;
            int nPts = FineGridPoints;
            // For example, Wm = 0.1°, Tl = Tr = 0.01° gives support [-0.12, 0.12], W = 0.24, pad =
            // 0.0096, x0 = -0.1296 and step = 0.2592 / 2048 ≈ 1.2656e-4.
            double grid0 = (x1 - x0) / (nPts - 1);

            var grid = new double[nPts];
            for (int i = 0; i < nPts; i++) grid[i] = x0 + i * grid0;

            var shape = info.AxShapeBuffer(nPts);
            bool built = TubeTailsExpMath.BuildShape(wmDeg, tauLDeg, tauRDeg, h, grid, shape,
                TubeTailsExp.Oversample);
            // A failed deposit leaves no cache, so CalculeProfileNC returns 0 instead of reading a
            // partly filled buffer.
            if (!built) { info.AxShape = null; return; }

            info.AxShape = shape;
            // CalculeProfileNC rebuilds indices from these two values. They must describe exactly
            // the grid the shape was deposited on.
            info.AxGrid0 = x0; info.AxStep = grid0;
        }

        // ===================================================================
        // RS CALCULATION
        // ===================================================================

        /// <summary>
        /// Compute the closed-form Fourier parameters (HS, C[]) from the source
        /// width, tail decay constants, peak position and wavelength. The closed form is in
        /// <see cref="TubeTailsExpMath.FourierTransform"/>.
        /// </summary>
        protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0) return;
            // Only the first radiation component of the reflection's wavelength enters the Fourier
            // parameters.
            double λ = carrierExp.carrierRad[info.IndexLambda].Radiation[0];

            ReadParams(carrierExp, carrierRef, out double Wm, out double Tl, out double Tr, out double A);

            // xPeak is halved to the Bragg angle and passed to SDomainParameters as theta0Rad.
            double Dhkl = info.xPeak / 2;

            Dhkl = MathMethods.Radians(Dhkl);

            var (Hs, Cl, Cr) = TubeTailsExpMath.SDomainParameters(Wm, Tl, Tr, Dhkl, λ);
            info.HS = Hs;
            var C = info.C;
            if (C == null || C.Length < 4) info.C = C = new double[4];
            // C layout is [Hs, Cl, Cr, A]. CalculeProfileFT passes C[0..3] in this order as the
            // Wm, Tl, Tr and tailHeight arguments of FourierTransform.
            C[0] = Hs; C[1] = Cl; C[2] = Cr; C[3] = A;

        }

        // ===================================================================
        // FOURWIER TRANSFORM AND PROFILE CALCULATION
        // ===================================================================

        protected override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
        {
            var C = info.C;
            // Without Fourier parameters the transform is the identity (1 for every xL).
            if (C == null || C.Length < 4) return Complex.One;
            return TubeTailsExpMath.FourierTransform(xL, C[0], C[1], C[2], C[3]);
        }

        protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
        {
            // Hot loop: compute the array index by hand (`(x - x0) / step`).
            // The grid layout is fixed by CalculeH and the cache is
            // only valid for it.
            var shape = info.AxShape;
            if (shape is null) return 0.0;
            double fj = (x - info.AxGrid0) / info.AxStep;
            // Points outside the sampled grid contribute nothing.
            if (fj < 0 || fj > shape.Length - 1) return 0.0;
            int j = (int)fj;
            // This is hit only when fj equals the last index exactly. It keeps shape[j + 1] in
            // range.
            if (j >= shape.Length - 1) return shape[shape.Length - 1];
            double frac = fj - j;
            // Linear interpolation between the two neighbouring samples.
            return shape[j] * (1.0 - frac) + shape[j + 1] * frac;
        }
    }

    /// <summary>
    /// Pure closed-form math for the tube-with-exponential-tails K-type Pelrenia profile.
    /// </summary>
    public static class TubeTailsExpMath
    {
        /// <summary>
        /// Extent of each exponential tail in units of its decay constant.
        /// </summary>
        public const double SupportTau = 12.0;
        /// <summary>
        /// Compute the interval for a source of width <c>Wm</c> with two exponential tails of
        /// decay constants <c>Tl</c> and <c>Tr</c> (degrees).
        /// Support is centered on the deviation origin: [kL, kR] = [-max(Wm/2, 12Tl), max(Wm/2, 12Tr)]
        /// </summary>
        public static (double kL, double kR) Support(double sourceWidth, double leftTau, double rightTau)
        {
            if (sourceWidth <= 0.0 ||
                double.IsNaN(sourceWidth) || double.IsNaN(leftTau) || double.IsNaN(rightTau))
                return (double.NaN, double.NaN);

            double halfWidth = sourceWidth / 2.0;

            // Negative decay constants are clamped to 0. For example, Wm = 0.1, Tl = 0.01 gives kL
            // = -max(0.05, 12 * 0.01) = -0.12.
            var kL = -System.Math.Max(halfWidth, TubeTailsExpMath.SupportTau * System.Math.Max(leftTau, 0));
            var kR = System.Math.Max(halfWidth, TubeTailsExpMath.SupportTau * System.Math.Max(rightTau, 0));
            return (kL, kR);
        }

        /// <summary>
        /// Evaluate the unnormalized kernel K(eps): 1 inside the source plus the
        /// exponential tail of the side eps lies on.
        /// </summary>
        public static double KernelValue(double eps, double sourceWidth, double leftTau, double rightTau, double tailHeight)
        {
            double v = 0.0;
            double halfWidth = sourceWidth / 2.0;

            // Both source edges are inclusive.
            if (eps >= -halfWidth && eps <= halfWidth) v += 1.0;

            if (tailHeight > 0.0)
            {
                // eps = 0 belongs to the right tail. No tail is added unless A and that side's
                // decay constant are positive.
                if (eps < 0.0 && leftTau > 0.0) v += tailHeight * System.Math.Exp(eps / leftTau);
                else if (eps >= 0.0 && rightTau > 0.0) v += tailHeight * System.Math.Exp(-eps / rightTau);
            }

            return v;
        }

        /// <summary>
        /// Closed-form zeroth, first, and second deviation moments of the
        /// unnormalized kernel <c>K(eps)</c>:
        ///   M0 = W + A (Tl + Tr)
        ///   M1 = A (Tr^2 - Tl^2)
        ///   M2 = W^3 / 12 + 2 A (Tl^3 + Tr^3)
        /// Returns <c>(M0, centroid, M2_central)</c>.
        /// </summary>
        public static (double M0, double centroid, double varianceCentral)
         Cumulants(double sourceWidth, double leftTau, double rightTau, double tailHeight)
        {
            double Wm = sourceWidth;
            double A = tailHeight;
            double tl = System.Math.Max(leftTau, 0.0);
            double tr = System.Math.Max(rightTau, 0.0);

            double M0 = Wm + A * (tl + tr);
            // A nonpositive or NaN area makes the centroid and variance NaN rather than dividing
            // by it.
            if (M0 <= 0.0 || double.IsNaN(M0))
                return (M0, double.NaN, double.NaN);

            double M1 = A * (tr * tr - tl * tl);
            double M2 = Wm * Wm * Wm / 12.0 + 2.0 * A * (tl * tl * tl + tr * tr * tr);
            double centroid = M1 / M0;
            // For example, W = 1 and A = 0 give M0 = 1, centroid 0 and variance 1/12.
            double varianceCentral = M2 / M0 - centroid * centroid;
            return (M0, centroid, varianceCentral);
        }

        /// <summary>
        /// Fraction of the total area carried by the tails:
        /// <c>A (Tl + Tr) / (Wm + A (Tl + Tr))</c>.
        /// </summary>
        public static double TailAreaFraction(double sourceWidth, double leftTau, double rightTau, double tailHeight)
        {
            double tailArea = tailHeight * (System.Math.Max(leftTau, 0.0) + System.Math.Max(rightTau, 0.0));
            double totalArea = sourceWidth + tailArea;
            // The negated comparison also returns NaN when totalArea is NaN.
            if (!(totalArea > 0.0)) return double.NaN;
            return tailArea / totalArea;
        }

        /// <summary>
        /// Fill <paramref name="shape"/> with the tube-with-exponential-tails kernel
        /// deposited on <paramref name="grid"/> by the lever rule.
        /// </summary>
        public static bool BuildShape(double sourceWidth, double leftTau, double rightTau, double tailHeight, double[] grid, double[] shape, int oversample = 8)
        {
            var (kL, kR) = TubeTailsExpMath.Support(sourceWidth, leftTau, rightTau);
            return FPAShapeBuilder.DepositLeverRule(grid, shape, kL, kR, oversample, t => TubeTailsExpMath.KernelValue(t, sourceWidth, leftTau, rightTau, tailHeight));
        }

        /// <summary>
        /// Compute the S-domain parameters of the profile:
        ///   Hs = 4 cos(θ0) sin(Wm / 4) / λ
        ///   Cl = cos(θ0) Tl / λ,  Cr = cos(θ0) Tr / λ
        /// with the widths converted to radians and negative decay constants clamped to 0.
        /// </summary>
        public static (double Hs, double Cl, double Cr) SDomainParameters(double sourceWidthDeg, double leftTauDeg, double rightTauDeg, double theta0Rad, double lambda)
        {
            if (lambda <= 0.0 || double.IsNaN(lambda))
                return (double.NaN, double.NaN, double.NaN);

            // Convert the widths to radians
            double wm = sourceWidthDeg * (System.Math.PI / 180.0);
            double tLeft = System.Math.Max(leftTauDeg, 0.0) * (System.Math.PI / 180.0);
            double tRight = System.Math.Max(rightTauDeg, 0.0) * (System.Math.PI / 180.0);

            double cosTheta = System.Math.Cos(theta0Rad);

            double Ksource = 4.0 * cosTheta * System.Math.Sin(wm / 4) / lambda;
            double scale = cosTheta / lambda;
            double Kleft = scale * tLeft;
            double Kright = scale * tRight;

            return (Ksource, Kleft, Kright);
        }
        /// <summary>
        /// Closed-form Fourier transform of the tube-tails kernel, normalized by
        /// the total area W + A (Tl + Tr), so that it equals 1 for <c>xL == 0</c>.
        /// </summary>
        public static Complex FourierTransform(double xL, double Wm, double Tl, double Tr, double tailHeight)
        {
            // Exact 1 at the origin without evaluating the normalization.
            if (xL == 0.0) return Complex.One;

            double A = Wm + tailHeight * (System.Math.Max(Tl, 0.0) + System.Math.Max(Tr, 0.0));
            // A nonpositive or NaN area yields the identity transform instead of a division by it.
            if (A <= 0.0 || double.IsNaN(A)) return Complex.One;

            double twoPiXi = 2.0 * System.Math.PI * xL;
            double sincTerm = Wm * TubeTailsMath.SincNorm(xL * Wm); // DC area of the source

            double real = 0.0;
            double imag = 0.0;

            if (tailHeight > 0.0 && Tl > 0.0)
            {
                // den = 1 + (2π xL T)^2. The left tail contributes a positive imaginary part and
                // the right tail a negative one, so swapping the signs mirrors the profile.
                double den = 1.0 + twoPiXi * Tl * (twoPiXi * Tl);
                real = real + tailHeight * Tl / den;
                imag = imag + tailHeight * Tl * (twoPiXi * Tl) / den;
            }

            if (tailHeight > 0.0 && Tr > 0.0)
            {
                double den = 1.0 + twoPiXi * Tr * (twoPiXi * Tr);
                real = real + tailHeight * Tr / den;
                imag = imag  -  tailHeight * Tr * (twoPiXi * Tr) / den;
            }
            // Source and tail terms share the same area normalization A.
            return new(sincTerm  / A + real / A, imag / A);
        }

    }
}
