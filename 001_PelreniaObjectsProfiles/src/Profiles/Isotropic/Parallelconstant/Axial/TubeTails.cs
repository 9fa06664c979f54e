/*
 * Supplies an axial instrument-function profile built from a specimen width, two slit widths and
 * an aperture angle, computed either as a real-space table or as closed-form Fourier coefficients.
 * ReadWidthsDeg turns the four parameters into angles, and both CalculeH and CalculeHS use it.
 * CalculeH caches the real-space table in the ProfileInfo and rebuilds it only when its inputs
 * change; CalculeProfileNC interpolates that table linearly. CalculeHS writes four coefficients
 * into info.C, which CalculeProfileFT then reads, so CalculeHS must run on the same info before
 * CalculeProfileFT.
 */
#nullable enable
using Pelrenia;
using Pelrenia.Main;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using BaseLibrary;
using BaseLibrary.Math;
using System;
using System.Linq;
using System.Numerics;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Analytical instrument function of a Bragg-Brentano diffractometer with rectangular
    /// source, rectangular receiving slit and a flat, narrow specimen.
    /// </summary>
    /// <remarks>
    /// The profile is computed in real space on a fine grid or, in S-space, by its closed-form
    /// Fourier transform.
    /// </remarks>
    public class TubeTails : AxShapeFPABase
    {
        /// <summary>
        /// There is a single parameter layout of four decimal nodes, matched by position to the
        /// identifiers in _parameterIdentifier.
        /// </summary>
        static Pelrenia.Enumerators.PropertyType[][] _parametersType =
        [
            [ PropertyType.DecimalNode, PropertyType.DecimalNode, PropertyType.DecimalNode, PropertyType.DecimalNode ],
        ];

        static string[][] _parameterIdentifier =
        [
            [ "SampleDim", "HS", "HR", "MaxApertureAngle2" ],
        ];

        /// <summary>
        /// Each of the four parameters gets one lower-bound entry, in the same order as the
        /// identifiers.
        /// </summary>
        static (int, object, bool)[][] _parameterMin =
        [
            [ (0, 0, false), (0, 0, false), (0, 0, false), (0, 0, false) ],
        ];

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        static Pelrenia.Enumerators.PropertyType[] _propertyTypes =
        [
            PropertyType.NodeIdentifier
        ];
        static string[] _propertyNames =
        [
            "Space"
        ];
        /// <summary>
        /// The Space property (index 0) defaults to the first entry of ObjectsConstants.Spaces.
        /// </summary>
        static (int, object)[] _propertyDefault =
        [
            (0, ObjectsConstants.Spaces[0])
        ];

        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        public override bool CanFFTSpace => true;
        public override bool CanRealSpace => true;
        protected override bool? SpaceDefault => true;

        /// <summary>Number of points of the fine grid used when the profile is needed in real space.</summary>
        private const int FineGridPoints = 2049;

        /// <summary>Oversampling factor for depositing the profile on the fine grid.</summary>
        private const int Oversample = 8;

        public TubeTails(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        /// <summary>
        /// Reads the projected widths of the specimen (w_m) and of the two slits (wl_R, wh_R) in
        /// degrees: the length parameters are divided by the diffractometer radius when valid.
        /// Also returns the last parameter H, the maximum aperture angle.
        /// </summary>
        private void ReadWidthsDeg(AllCarriers.CarrierExperimental carrierExp, CarrierReflection carrierRef,
            out double wmDeg, out double wlDeg, out double whDeg, out double h)
        {
            double sampleDim, hs, hr, apertureAngle;
            // Precomputed dParameters are used when available; otherwise each node is evaluated
            // against the current calculation carrier and reflection, so the values can differ per
            // reflection.
            if (CanCalculateBefore)
            {
                sampleDim = dParameters[0];
                hs = dParameters[1];
                hr = dParameters[2];
                apertureAngle = dParameters[3];
            }
            else
            {
                sampleDim = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                hs = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                hr = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                apertureAngle = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            }

            // If the radius is NaN or zero, the lengths are taken as angles already in radians.
            // Example: sampleDim 10 with R 240 gives 10/240 = 0.041667 rad, about 2.387 degrees.
            double R = carrierExp.DiffractometerRadius;
            bool radiusUsed = !double.IsNaN(R) && (R != 0);
            wmDeg = radiusUsed ? BaseLibrary.Math.MathMethods.Degrees(sampleDim / R) : BaseLibrary.Math.MathMethods.Degrees(sampleDim);
            wlDeg = radiusUsed ? BaseLibrary.Math.MathMethods.Degrees(hs / R) : BaseLibrary.Math.MathMethods.Degrees(hs);
            whDeg = radiusUsed ? BaseLibrary.Math.MathMethods.Degrees(hr / R) : BaseLibrary.Math.MathMethods.Degrees(hr);
            // The aperture angle is passed through with no radius division and no unit conversion.
            h = apertureAngle;
        }

        #region ***** Axial space *****

        protected override void CalculeH(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // H is forced to NaN on every call, and the shape is delivered through info.AxShape.
            if (!double.IsNaN(info.H))
                info.H = double.NaN;

            ReadWidthsDeg(carrierExp, carrierRef, out double wmDeg, out double wlDeg, out double whDeg, out double h);

            // Shape depends on the varied inputs and the main scatter angle.
            ReadOnlySpan<double> inputs = [wmDeg, wlDeg, whDeg, h, info.xPeak];
            // rebuild is true when info reports a change in these five inputs or when the
            // execution context disables shape reuse. It is ORed into AxShapeChanged so that a
            // flag set earlier is never cleared here.
            bool rebuild = info.ShapeInputsChanged(inputs) || ((IExecutionContext)pools).DisableShapeReuse;
            info.AxShapeChanged |= rebuild;

            // The real-space vector is only built when the profile is not taken from its Fourier transform.
            if (SpaceToCalcule != false && carrierExp.carrierRad != null && carrierExp.carrierRad.Count != 0)
            {
                // When SpaceToCalcule is true or null and radiation data exist, the profile comes
                // from CalculeHS/CalculeProfileFT, so any cached table is dropped.
                info.AxShape = null;
                return;
            }

            // An existing table of FineGridPoints entries is kept when none of the inputs changed.
            if (!rebuild && info.HasAxShape(FineGridPoints))
                return;

            var (supportMin, supportMax) = TubeTailsMath.Support(wmDeg, wlDeg, whDeg);
            // With an invalid or empty support no table is built, and CalculeProfileNC then
            // returns 0 for every x.
            if (double.IsNaN(supportMin) || supportMax <= supportMin)
            {
                info.AxShape = null;
                return;
            }

            // Compact grid bounded by the profile support.
            double margin = 0.08 * (supportMax - supportMin);
            // The margin is 8% of the support width on each side. Example: support [-0.5, 1.5]
            // gives margin 0.16, grid [-0.66, 1.66] and step 2.32/2048 ≈ 0.001133.
            double lo = supportMin - margin;
            double hi = supportMax + margin;
            int n = FineGridPoints;
            double step = (hi - lo) / (n - 1);
            var grid = new double[n];
            for (int k = 0; k < n; k++) grid[k] = lo + k * step;

            // BuildShape fills the buffer from AxShapeBuffer in place. The grid array itself is
            // not kept.
            var shape = info.AxShapeBuffer(n);
            if (!TubeTailsMath.BuildShape(wmDeg, wlDeg, whDeg, h, grid, shape, Oversample))
            {
                info.AxShape = null;
                return;
            }

            info.AxShape = shape;
            // Only the origin and the step are stored; CalculeProfileNC uses them to map x back to
            // a fractional index.
            info.AxGrid0 = lo;
            info.AxStep = step;
        }

        #endregion ***** Axial space *****

        #region ***** S-space *****

        protected override void CalculeHS(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // With no radiation there is no wavelength, so the coefficients are left as they were.
            if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
                return;

            double lambda = carrierExp.carrierRad[info.IndexLambda].Radiation[0];
            ReadWidthsDeg(carrierExp, carrierRef, out double wmDeg, out double wlDeg, out double whDeg, out double h);
            // xPeak is 2θ in degrees; it is halved and converted to θ in radians.
            double thetaRad = BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2.0);

            var (hs, shapeA, shapeB) = TubeTailsMath.SDomainParameters(wmDeg, wlDeg, whDeg, thetaRad, lambda);
            info.HS = hs;

            // info.C is reused when it already holds at least four values. Its layout HS, shapeA,
            // shapeB, h must match the indices CalculeProfileFT reads.
            var c = info.C;
            if (c == null || c.Length < 4)
                info.C = c = new double[4];
            c[0] = hs;
            c[1] = shapeA;
            c[2] = shapeB;
            c[3] = h;
        }

        /// <summary>
        /// Closed-form Fourier transform of the unit-area profile from the coefficients stored by CalculeHS.
        /// </summary>
        protected override System.Numerics.Complex CalculeProfileFT(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
        {
            var c = info.C;
            // Missing coefficients give a transform of 1, the transform of a unit delta.
            if (c == null || c.Length < 4)
                return System.Numerics.Complex.One;
            return TubeTailsMath.FourierTransform(xL, c[0], c[1], c[2], c[3]);
        }

        protected override double CalculeProfileNC(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
        {
            var shape = info.AxShape;
            if (shape is null)
                return 0.0;
            // t is the fractional grid index. Example: x = AxGrid0 + 3.25·AxStep gives t0 3, f
            // 0.25 and the value 0.75·shape[3] + 0.25·shape[4]. Any x outside the grid yields 0.
            double t = (x - info.AxGrid0) / info.AxStep;
            if (t < 0 || t > shape.Length - 1)
                return 0.0;
            int t0 = (int)t;
            // t exactly equal to Length−1 returns the last sample, so shape[t0 + 1] is never read
            // past the end.
            if (t0 >= shape.Length - 1)
                return shape[shape.Length - 1];
            double f = t - t0;
            return shape[t0] * (1.0 - f) + shape[t0 + 1] * f;
        }

		#endregion ***** S-space *****
	}
}
