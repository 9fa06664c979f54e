/*
 * Gives a box profile whose width H is the target (source) width as an angle in degrees. The
 * parameter is divided by the diffractometer radius when the radius is neither NaN nor zero, and
 * is otherwise read as radians. Example: wtar 0.04 with radius 240 gives 0.00016667 rad, about
 * 0.009549 degrees.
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
    public class TargetWidth : BoxBase
    {
        static Pelrenia.Enumerators.PropertyType[][] _parametersType = 
        [
            [ PropertyType.DecimalNode ],
        ];

        static string[][] _parameterIdentifier = 
        [
            [ "wtar" ],
		];

        static (int, object, bool)[][] _parameterMin = 
        [
            [ (0, 0, false) ],
        ];
        /// <summary>
        /// There is one layout with the single parameter wtar and one lower-bound entry.
        /// </summary>
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        public TargetWidth(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override void CalculeH(AllCarriers.CarrierExperimental carrierExp, AllCarriers.CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // The precomputed value is used and the method returns; without it the node is
            // evaluated against the current carriers.
            if (CanCalculateBefore)
            {
                if (!double.IsNaN(carrierExp.DiffractometerRadius) && (carrierExp.DiffractometerRadius != 0))
                {
                    info.H = BaseLibrary.Math.MathMethods.Degrees(dParameters[0] / carrierExp.DiffractometerRadius);
                }
                else
                {
                    info.H = BaseLibrary.Math.MathMethods.Degrees(dParameters[0]);
                }
                return;
            }

            double wtar = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);

            // A NaN or zero radius skips the division, so wtar is treated as radians.
            if (!double.IsNaN(carrierExp.DiffractometerRadius) && (carrierExp.DiffractometerRadius != 0))
            {
                info.H = BaseLibrary.Math.MathMethods.Degrees(wtar / carrierExp.DiffractometerRadius);
            }
            else
            {
                info.H = BaseLibrary.Math.MathMethods.Degrees(wtar);
            }
        }
    }
}
