/*
 * Computes the Lorentzian FWHM H at a peak, either as a constant fwhmCon or as lX·tanθ + lY/cosθ.
 * The values come from dParameters when CanCalculateBefore is true; otherwise the parameter nodes
 * are evaluated for the reflection. H is stored in the Lorentzian slot of HPartial, and the
 * Gaussian slot is cleared. Example at xPeak 60: H = 0.577·lX + 1.155·lY.
 */
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Lorentzian shape with a fixed FWHM or the FWHM law lX·tanθ + lY/cosθ.
    /// </summary>
    public class Lorentz : LorentzBase
    {
        /// <summary>
        /// Two forms: one decimal for a fixed FWHM, or two for the angle law.
        /// </summary>
        private static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[] { PropertyType.Decimal },
            new PropertyType[]{ PropertyType.Decimal, PropertyType.Decimal }
        };
        /// <summary>
        /// Parameter identifiers for the 1-parameter (fwhm) and 2-parameter forms.
        /// </summary>
        private static string[][] _parameterIdentifier = new string[][]
        {
            new string[] { "fwhmCon" }, new string[] { "lX", "lY" }
        };
        /// <summary>
        /// Only fwhmCon has a minimum of 0. The lX/lY form has none, so H can come out negative.
        /// </summary>
        private static (int, object, bool)[][] _parameterMin = new (int,object,bool)[][]
        {
            new (int,object,bool)[]{(0,0,false)}, null
        };

        protected override PropertyType[][] ParametersType { get { return _parametersType; } }
        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }
        protected override (int, object, bool)[][] ParameterMin { get { return _parameterMin; } }

        public Lorentz(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected sealed override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            // Starts from 0 so every branch leaves a defined H.
            info.H = 0.0;

            if (CanCalculateBefore)
            {
                // Any parameter count other than 1 or 2 gives NaN.
                if (dParameters.Length == 1)
                    info.H = dParameters[0];
                else if (dParameters.Length == 2)
                    info.H = dParameters[0] * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) + dParameters[1] / System.Math.Cos(MathMethods.Radians(info.xPeak / 2));
                else
                    info.H = double.NaN;
            }
            else
            {
                // The form is picked from the length of dParameters, while the values themselves
                // come from evaluating the nodes.
                if (dParameters.Length == 1)
                {
                    double values = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc,
                        carrierRef);
                    info.H = values;
                }
                else if (dParameters.Length == 2)
                {
                    double values1 = pools.EvaluateNode(Parameters[0].ValueDecimal,
                        carrierExp.carrierCalc, carrierRef);
                    double values2 = pools.EvaluateNode(Parameters[1].ValueDecimal,
                        carrierExp.carrierCalc, carrierRef);
                    info.H = values1 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) + values2 / System.Math.Cos(MathMethods.Radians(info.xPeak / 2));
                }
                else
                    info.H = double.NaN;
            }

            if (info.HPartial is null)
                info.HPartial = new double[2];

            // Slot 1 is the Lorentzian partial width, the mirror of Gauss, which fills slot 0.
            info.HPartial[1] = info.H;

            if (info.HPartial[0] != 0)
                info.HPartial[0] = 0;
        }
    }
}
