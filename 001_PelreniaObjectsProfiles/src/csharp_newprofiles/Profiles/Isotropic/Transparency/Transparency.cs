/*
 * Produces the two width terms of an exponential profile, HPartial[0] and HPartial[1], from an
 * absorption coefficient and optional angles. The number of decimal parameters picks the layout:
 * Mu alone, Mu with a deflection, or Mu, a convergence value and a deflection. With RelativeMu the
 * first parameter is multiplied by the sample's linear absorption coefficient. That coefficient
 * must exist before CalculeH runs, which NeedSampleMuTeo signals to callers. When it is missing,
 * RaiseSampleMuTeoUnavailableError reports error 1144, and CalculeH writes NaN into both terms.
 */
#nullable enable
using Pelrenia;
using Pelrenia.Math.Nodes;
using Pelrenia.Main;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using BaseLibrary;
using BaseLibrary.Math;
using System;
using System.Linq;

namespace Pelrenia.Objects.Profiles
{
    /// <remarks>
    /// First parameter is Mu (absolute if RelativeMu is false, relative to the sample's Mu otherwise).
    /// </remarks>
    public class Transparency : ExponentialBase
    {
        /// <summary>
        /// There are three layouts selected by parameter count, matched to the identifiers in
        /// _parameterIdentifier by position.
        /// </summary>
        static Pelrenia.Enumerators.PropertyType[][] _parametersType =
        [
            [ PropertyType.DecimalNode ],
            [ PropertyType.DecimalNode, PropertyType.DecimalNode ],
            [ PropertyType.DecimalNode, PropertyType.DecimalNode, PropertyType.DecimalNode ]
        ];

        static string[][] _parameterIdentifier =
        [
            [ "Mu" ],
            [ "Mu", "DeflectionAngle2" ],
            [ "Mu", "ConvergenceAngle", "DeflectionAngle2" ]
        ];

        static (int, object, bool)[][] _parameterMin =
        [
            [ (0, 0, false) ],
            [ (0, 0, false), (0, 0, false) ],
            [ (0, 0, false), (0, 0, false), (0, 0, false) ]
        ];
        static (int, bool[])[][] _parameterSpecificDependences =
        [
            [(1, [true, true ]), ],
            [(2, [true, true ]), ],
            [],
            [(0, [true, true, false ]), (1, [true, true, false ]), (2, [true, true, false ]), ]
        ];
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected (int, bool[])[][] ParameterDependences => _parameterSpecificDependences;
        static Pelrenia.Enumerators.PropertyType[] _propertyTypes = 
        [
            PropertyType.NodeIdentifier,
            PropertyType.Bool,
        ];
        static string[] _propertyNames = 
        [
            "Space",
			"RelativeMu"
        ];
        static (int, object)[] _propertyDefault = 
        [
            (0, ObjectsConstants.Spaces[1]),
            (1, false)
        ];

        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        /// <summary>
        /// RelativeMu is read from property index 1. It is false when that property is absent or
        /// null.
        /// </summary>
        public bool IsRelativeMu => (Properties is not null && Properties.Length >= 2 && !Properties[1].IsNull) ? Properties[1].ValueBoolean : false;

        /// <summary>
        /// Gates phase Miller-index evaluation.
        /// </summary>
        public override bool IsPhaseDependent => true;

        /// <summary>
        /// With RelativeMu = true the sample linear coefficient Mu comes from the crystalline sample
        /// phases, so the sample phase mu must be computed before this profile's height.
        /// </summary>
        public override bool NeedSampleMuTeo => IsRelativeMu;

        /// <summary>
        /// RelativeMu = true scales the first parameter by the sample's absolute mu; an amorphous
        /// sample or a sample without atoms leaves it unavailable. RelativeMu = false needs no
        /// sample absorption.
        /// </summary>
        public override void RaiseSampleMuTeoUnavailableError()
        {
            // Absolute Mu needs no sample absorption, so nothing is reported in that mode.
            if (!IsRelativeMu) return;
            ((IErrorSink)pools).ErrorsWrite(
                Line,
                1144,
                ObjectClass,
                "RelativeMu is true but the sample linear absorption coefficient (Mu) cannot be computed from the crystalline phases (a phase with a Cell and atoms is required). Set RelativeMu to false to provide the first parameter as the absolute Mu (or Mu*R) directly.");
        }

        public Transparency(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override void CalculeH(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // A two-element HPartial array is reused; any other length is replaced.
            if (info.HPartial == null || info.HPartial.Length != 2)
                info.HPartial = new double[2];

            // count decides which of the three parameter layouts is read below.
            int count = CountDecimalParamters;
            double mu;
            double convergence = double.NaN;
            double deflection = double.NaN;

            if (CanCalculateBefore)
            {
                mu = dParameters[0];
                if (count >= 2) convergence = dParameters[1];
                if (count >= 3) deflection = dParameters[2];
            }
            else
            {
                mu = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                if (count >= 2) convergence = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                if (count >= 3) deflection = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            }

            // With three parameters the second one takes the place of the diffractometer radius
            // and the third is the deflection; otherwise the radius is used and the second
            // parameter is the deflection.
            bool hasConvergence = count >= 3;
            double radiusOrConvergence = hasConvergence ? convergence : carrierExp.DiffractometerRadius;
            // A NaN or zero convergence/radius value leaves mul unscaled in the next steps.
            bool radiusUsed = !double.IsNaN(radiusOrConvergence) && radiusOrConvergence != 0;
            double deflectionParam = hasConvergence ? deflection : convergence;
            bool hasDeflection = count >= 2;

            // RelativeMu scales the first parameter by the sample's linear absorption coefficient.
            double mul;
            if (IsRelativeMu)
            {
                double muSpecimen = carrierExp.AbsortionCoefficientSample;
                // A NaN or non-positive sample coefficient leaves both terms NaN and stops here.
                if (double.IsNaN(muSpecimen) || muSpecimen <= 0)
                {
                    info.HPartial[0] = double.NaN;
                    info.HPartial[1] = double.NaN;
                    return;
                }
                mul = mu * muSpecimen;
            }
            else
            {
                mul = mu;
            }
            // Example: Mu 5 with radius 20 gives mur 100.
            double mur = radiusUsed ? mul * radiusOrConvergence : mul;

            // HPartial[0] = sin(2θ)/(2·mur) in degrees. Example: 2θ = 90° and mur 100 give 0.005
            // rad ≈ 0.2865 degrees, and the term is 0 at 2θ = 180°.
            info.HPartial[0] = BaseLibrary.Math.MathMethods.Degrees(System.Math.Sin(BaseLibrary.Math.MathMethods.Radians(info.xPeak)) / (2 * mur));

            if (!hasDeflection)
            {
                // With Mu alone, the second term is tied to the first. Example: 0.2865 gives
                // −2.578.
                info.HPartial[1] = -9 * info.HPartial[0];
            }
            else if (radiusUsed)
            {
                // The deflection term is −2·cos θ·deflection divided by the radius or convergence
                // value, in degrees. It has the opposite sign to the Tilt width.
                info.HPartial[1] = BaseLibrary.Math.MathMethods.Degrees(-2 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * deflectionParam / radiusOrConvergence);
            }
            else
            {
                info.HPartial[1] = BaseLibrary.Math.MathMethods.Degrees(-2 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * deflectionParam);
            }
        }
    }
}
