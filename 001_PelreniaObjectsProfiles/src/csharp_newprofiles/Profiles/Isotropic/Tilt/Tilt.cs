/*
 * Gives a box profile of width H = 2·cos θ·delt/R in degrees, where θ is half of info.xPeak. With
 * a NaN or zero radius the division is skipped. Example: 2θ = 60°, delt 0.1, R 240 gives
 * 2·0.8660·0.1/240 ≈ 0.00072169 rad ≈ 0.04135 degrees. The width shrinks as 2θ rises and reaches
 * zero at 2θ = 180°.
 */
#nullable enable
using Pelrenia;
using Pelrenia.Main;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using BaseLibrary;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Profiles
{
    public class Tilt : BoxBase
    {
        static Pelrenia.Enumerators.PropertyType[][] _parametersType =
        [
            [ PropertyType.DecimalNode ],
        ];

        static string[][] _parameterIdentifier =
        [
            [ "delt" ],
		];

        static (int, object, bool)[][] _parameterMin =
        [
            [ (0, 0, false) ],
        ];
        /// <summary>
        /// There is one layout with the single parameter delt and one lower-bound entry.
        /// </summary>
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        public Tilt(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override void CalculeH(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // Both branches use the same formula; this one takes the precomputed delt and returns
            // early.
            if (CanCalculateBefore)
            {
                if (!double.IsNaN(carrierExp.DiffractometerRadius) && (carrierExp.DiffractometerRadius != 0))
                {
                    info.H = BaseLibrary.Math.MathMethods.Degrees(2 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * dParameters[0] / carrierExp.DiffractometerRadius);
                }
                else
                {
                    info.H = BaseLibrary.Math.MathMethods.Degrees(2 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * dParameters[0]);
                }
                return;
            }

            // The node is evaluated per reflection, so delt may differ between reflections.
            double delt = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);

            if (!double.IsNaN(carrierExp.DiffractometerRadius) && (carrierExp.DiffractometerRadius != 0))
            {
                info.H = BaseLibrary.Math.MathMethods.Degrees(2 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * delt / carrierExp.DiffractometerRadius);
            }
            else
            {
                info.H = BaseLibrary.Math.MathMethods.Degrees(2 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * delt);
            }
        }
    }
}
