/*
 * Computes the Gaussian FWHM H at a peak, either as a constant or from the four-term gu/gv/gw/gz
 * law. The values come from the precomputed dParameters when CanCalculateBefore is true; otherwise
 * each parameter node is evaluated for the reflection. H is stored as the Gaussian partial width,
 * and the Lorentzian partial is zeroed.
 */
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Gaussian shape with a fixed FWHM or the gu/gv/gw/gz FWHM law
    /// sqrt(gu·tan²θ + gv·tanθ + gw + gz/cos²θ) (<see cref="GaussBase"/>).
    /// </summary>
    public class Gauss : GaussBase
    {
        /// <summary>
        /// Two parameter forms: one decimal for a fixed FWHM, or four for the angle law.
        /// </summary>
        private static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[]{PropertyType.Decimal}, new PropertyType[]{PropertyType.Decimal,PropertyType.Decimal,PropertyType.Decimal, PropertyType.Decimal}
        };
        /// <summary>
        /// Parameter identifiers for the 1-parameter (fwhm) and 4-parameter forms.
        /// </summary>
        private static string[][] _parameterIdentifier = new string[][]
        {
            new string[]{"fwhm"}, new string[]{"gu","gv","gw","gz"}
        };
        /// <summary>
        /// Only the fixed fwhm has a minimum of 0. The four-term form has none, so its radicand can
        /// go negative and Math.Sqrt then gives NaN.
        /// </summary>
        private static (int,object,bool)[][] _parameterMin = new (int,object,bool)[][]
        {
            new (int,object,bool)[]{(0,0,false)},null
        };

        protected override PropertyType[][] ParametersType { get { return _parametersType; } }
        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }
        protected override (int, object, bool)[][] ParameterMin { get { return _parameterMin; } }

        public Gauss(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected sealed override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            // Starts from 0 so every branch leaves a defined H.
            info.H = 0.0;

            if (CanCalculateBefore)
            {
                // The form is chosen by the number of values; any count other than 1 or 4 gives
                // NaN. Example at xPeak 60: tan²θ is 1/3 and cos²θ is 0.75, so H = sqrt(gu/3 +
                // 0.577gv + gw + gz/0.75).
                if (dParameters.Length == 1)
                    info.H = dParameters[0];
                else if (dParameters.Length == 4)
                    info.H = System.Math.Sqrt(dParameters[0]*MathMethods.IntPow(System.Math.Tan(MathMethods.Radians(info.xPeak / 2)), 2) +
                        dParameters[1]*System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) + dParameters[2] +
                        dParameters[3]/MathMethods.IntPow(System.Math.Cos(MathMethods.Radians(info.xPeak / 2)), 2));
                else
                    info.H = double.NaN;
            }
            else
            {
                // Nodes are evaluated for this reflection because their values cannot be fixed
                // beforehand.
                if (Parameters.Count == 1)
                {
                    double value = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    info.H = value;
                }
                else if (Parameters.Count == 4)
                {
                    double values1 = pools.EvaluateNode(Parameters[0].ValueDecimal,
                        carrierExp.carrierCalc, carrierRef);
                    double values2 = pools.EvaluateNode(Parameters[1].ValueDecimal,
                        carrierExp.carrierCalc, carrierRef);
                    double values3 = pools.EvaluateNode(Parameters[2].ValueDecimal,
                        carrierExp.carrierCalc, carrierRef);
                    double values4 = pools.EvaluateNode(Parameters[3].ValueDecimal,
                        carrierExp.carrierCalc, carrierRef);
                    info.H = System.Math.Sqrt(values1 * MathMethods.IntPow(System.Math.Tan(MathMethods.Radians(info.xPeak / 2)),  2) +
                        values2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) + values3 + values4/MathMethods.IntPow(System.Math.Cos(MathMethods.Radians(info.xPeak / 2)),  2));
                }
                else
                    info.H = double.NaN;
            }

            if (info.HPartial is null)
                info.HPartial = new double[2];

            // Slot 0 holds the Gaussian partial width and slot 1 the Lorentzian one; a pure
            // Gaussian puts everything in slot 0.
            info.HPartial[0] = info.H;

            if (info.HPartial[1] != 0)
                info.HPartial[1] = 0;
        }
    }
}
