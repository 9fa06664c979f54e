/*
 * Derives a Gaussian FWHM from a relative wavelength spread: H is 2·(fwhmLambda/lambda)·tanθ,
 * converted to degrees. The ratio comes from dParameters, or from evaluated nodes when it cannot
 * be precomputed. H goes entirely into the Gaussian slot, and eta is set to 1. Example: a ratio of
 * 0.001 at xPeak 90 gives tan 45° = 1, so 0.002 rad, about 0.115°.
 */
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Wavelength-parameterised Gauss: FWHM = 2*(fwhmLambda/lambda)*tan(θ) in degrees.
    /// </summary>
    public class GaussWavelength : GaussBase
    {
        /// <summary>
        /// A fixed table of nine dependence flags returned through Dependences.
        /// </summary>
        private static readonly bool[] _dependences = new bool[]{false, false, false, false, false, false, true, true, true};

        protected override bool[] Dependences { get { return _dependences; } }

        private static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[]{PropertyType.Decimal, PropertyType.Decimal}
        };
        private static string[][] _parameterIdentifier = new string[][]
        {
            new string[]{"lambda", "fwhmLambda"}
        };
        /// <summary>
        /// Both lambda and fwhmLambda have a minimum of 0. A zero lambda still divides by zero,
        /// giving an infinite or NaN H.
        /// </summary>
        private static (int,object,bool)[][] _parameterMin = new (int,object,bool)[][]
        {
            new (int,object,bool)[]{(0,0,false), (1,0,false)}
        };

        protected override PropertyType[][] ParametersType { get { return _parametersType; } }
        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }
        protected override (int, object, bool)[][] ParameterMin { get { return _parameterMin; } }

        public GaussWavelength(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            if (CanCalculateBefore)
                info.H = MathMethods.Degrees(2 * (dParameters[1] / dParameters[0]) * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)));
            else
            {
                double values1 = pools.EvaluateNode(Parameters[0].ValueDecimal,
                    carrierExp.carrierCalc, carrierRef);
                double values2 = pools.EvaluateNode(Parameters[1].ValueDecimal,
                    carrierExp.carrierCalc, carrierRef);
                info.H = MathMethods.Degrees(2 * (values2 / values1) * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)));
            }

            if (info.HPartial is null)
                info.HPartial = new double[2];

            info.HPartial[0] = info.H;

            if (info.HPartial[1] != 0)
                info.HPartial[1] = 0;

            // Eta 1 marks the profile as fully Gaussian, matching the zeroed Lorentzian slot.
            info.eta = 1.0;
        }
    }
}
