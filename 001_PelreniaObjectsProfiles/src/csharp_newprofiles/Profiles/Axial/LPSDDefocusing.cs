/*
 * Models the defocusing aberration for a detector window between an inner and an outer angle,
 * tabulated in real space only. VerifyProcess rejects an inner angle that is not smaller than the
 * view angle. CalculeH reads Alpha, ViewAngle, InnerAngle and an optional IrradiationWidth and
 * replaces alpha with an effective divergence. It then builds a symmetric table in epsilon
 * (radians) with LPSDDefocusingMath and caches it in the ProfileInfo until its inputs change.
 * CalculeProfileNC converts x from degrees to radians and interpolates that table.
 */
#nullable enable
using Pelrenia;
using Pelrenia.Main;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using BaseLibrary;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Finite-resolution (LPSD) Bragg-Brentano defocusing aberration.
    /// </summary>
    public class LPSDDefocusing : AxShapeFPABase
    {
        /// <summary>
        /// There are two accepted layouts, with and without IrradiationWidth. CalculeH reads the
        /// fourth value only when it exists.
        /// </summary>
        static Pelrenia.Enumerators.PropertyType[][] _parametersType =
        [
            [ PropertyType.DecimalNode, PropertyType.DecimalNode, PropertyType.DecimalNode ],
            [ PropertyType.DecimalNode, PropertyType.DecimalNode, PropertyType.DecimalNode, PropertyType.DecimalNode ]
        ];

        static string[][] _parameterIdentifier =
        [
            [ "Alpha", "ViewAngle", "InnerAngle" ],
            [ "Alpha", "ViewAngle", "InnerAngle", "IrradiationWidth" ],
		];

        /// <summary>
        /// Only the first parameter, Alpha, gets a lower-bound entry in each layout.
        /// </summary>
        static (int, object, bool)[][] _parameterMin =
        [
            [ (0, 0, false) ],
            [ (0, 0, false) ]
        ];

        static (int, object, bool)[][] _parameterMax = null!;

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;

        static Pelrenia.Enumerators.PropertyType[] _propertyTypes = 
        [
			PropertyType.NodeIdentifier
		];
        static string[] _propertyNames = 
        [
            "Space"
		];
        /// <summary>
        /// Space defaults to the second entry of ObjectsConstants.Spaces.
        /// </summary>
        static (int, object)[] _propertyDefault = 
        [
            (0, ObjectsConstants.Spaces[1])
		];

        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        /// <summary>
        /// No Fourier transform is provided, so the profile is always taken from the real-space
        /// table.
        /// </summary>
        public override bool CanFFTSpace => false;
        public override bool CanRealSpace => true;
        protected override bool? SpaceDefault => true;

        /// <summary>Side length of the fine grid on which the effective distribution is tabulated.
        /// Odd, so the grid contains 0.</summary>
        private const int FineGridPoints = 2049;

        /// <summary>Oversampling factor for depositing the continuous pillars on the fine grid.</summary>
        private const int Oversample = 8;

        public LPSDDefocusing(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override void VerifyProcess()
        {
            // The check runs only with three or four parameters and both angles set. The nodes are
            // evaluated without carriers, and a NaN result skips the check.
            if (Parameters is not null && (Parameters.Count == 3 || Parameters.Count == 4) &&
                !Parameters[1].IsNull && !Parameters[2].IsNull)
            {
                double viewAngle = pools.EvaluateNode(Parameters[1].ValueDecimal);
                double innerAngle = pools.EvaluateNode(Parameters[2].ValueDecimal);
                // Equal angles are rejected too, because Support returns NaN unless pOuter >
                // pInner.
                if (!double.IsNaN(viewAngle) && !double.IsNaN(innerAngle) && innerAngle >= viewAngle)
                {
                    ((IErrorSink)pools).ErrorsWrite(
                        Line,
                        1142,
                        ObjectClass,
                        "innerangle must be smaller than viewangle (the inner detector window cannot be larger than or equal to the outer window)");
                }
            }
        }

        protected override void CalculeH(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (!double.IsNaN(info.H))
                info.H = double.NaN;

            double alpha;
            double innerAngle;
            double viewAngle;
            double irradiationWidth = double.NaN;

            if (CanCalculateBefore)
            {
                alpha = dParameters[0];
                viewAngle = dParameters[1];
                innerAngle = dParameters[2];
                // With three parameters irradiationWidth stays NaN and is passed on as such.
                if (dParameters.Length > 3) irradiationWidth = dParameters[3];
            }
            else
            {
                alpha = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                viewAngle = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                innerAngle = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                if (Parameters.Count > 3) irradiationWidth = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            }

            // Every later step uses the effective divergence in degrees, which depends on 2θ and
            // the irradiation width.
            alpha = DiffractionMethods.FlatSpecimenEffectiveDivergenceDeg(info.xPeak, alpha, irradiationWidth);

			// The shape depends on the varied inputs → support and vector only.
			// alpha is the effective value (after the fixed-slit correction); innerAngle/viewAngle are range bounds.
			ReadOnlySpan<double> inputs = [alpha, viewAngle, innerAngle, info.xPeak];
            // A missing or wrongly sized table also forces a rebuild, since this profile has no
            // Fourier path to fall back on.
            bool rebuild = info.ShapeInputsChanged(inputs) || !info.HasAxShape(FineGridPoints) || ((IExecutionContext)pools).DisableShapeReuse;
            info.AxShapeChanged |= rebuild;
            if (!rebuild)
                return;

            double thetaRad = BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2.0);
            double alphaRad = BaseLibrary.Math.MathMethods.Radians(alpha);
            // The window angles are full widths in degrees; they are halved after conversion to
            // radians. Example: viewAngle 2.9 gives pOuter ≈ 0.025307 rad, and innerAngle 0 gives
            // pInner 0.
            double pInner = BaseLibrary.Math.MathMethods.Radians(innerAngle) / 2.0;
            double pOuter = BaseLibrary.Math.MathMethods.Radians(viewAngle) / 2.0;

            // Compact grid bounded by the (alpha-scaled) support.
            double eMax = LPSDDefocusingMath.Support(thetaRad, alphaRad, pInner, pOuter).Item2;
            // eMax = alpha·pOuter·cot θ. It is NaN for θ outside (0, 90°), non-positive alpha or a
            // bad window, and then no table is built.
            if (double.IsNaN(eMax) || eMax <= 0)
            {
                info.AxShape = null;
                return;
            }
            // The grid is symmetric about 0, with a margin of 8% of the full width 2·eMax.
            // Example: eMax 0.001 gives grid [-0.00116, 0.00116] and step 0.00232/2048.
            double margin = 0.08 * (2.0 * eMax);
            double g0 = -eMax - margin;
            double g1 = eMax + margin;
            int n = FineGridPoints;
            double gStep = (g1 - g0) / (n - 1);
            var grid = new double[n];
            for (int k = 0; k < n; k++) grid[k] = g0 + k * gStep;

            var shape = info.AxShapeBuffer(n);
            // BuildShape deposits the distribution over [-eMax, eMax] into the buffer, and false
            // leaves no table.
            if (!LPSDDefocusingMath.BuildShape(thetaRad, alphaRad, pInner, pOuter, grid, shape, Oversample))
            {
                info.AxShape = null;
                return;
            }

            info.AxShape = shape;
            info.AxGrid0 = g0;
            info.AxStep = gStep;
        }

        protected override double CalculeProfileNC(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
        {
            var shape = info.AxShape;
            if (shape is null)
                return 0.0;
            // The grid is in radians while x is in degrees, so x is converted before indexing.
            // Example: t = 3.25 blends shape[3] and shape[4] as 0.75/0.25, and any x outside the
            // grid returns 0.
            double t = (BaseLibrary.Math.MathMethods.Radians(x) - info.AxGrid0) / info.AxStep;
            if (t < 0 || t > shape.Length - 1)
                return 0.0;
            int t0 = (int)t;
            if (t0 >= shape.Length - 1)
                return shape[shape.Length - 1];
            double f = t - t0;
            return shape[t0] * (1.0 - f) + shape[t0 + 1] * f;
        }
    }
}
