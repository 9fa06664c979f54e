/*
 * Gives a Voigt profile whose angular FWHM comes from a relative wavelength spread. Each
 * reflection converts fwhmLambda/lambda into H = 2·(Δλ/λ)·tan θ in degrees, takes eta as the
 * mixing parameter, and then lets VoigtianMethods.CalculeVoigtInfo fill in the rest of info.
 */
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Math;

using BaseLibrary.Math;
using BaseLibrary;
using BaseLibrary.Numbers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Class for managing the analytic profile defined in terms of the wavelength (Voigt shape)
    /// </summary>
    public class VoigtWavelength : VoigtBase
    {
        private static readonly bool[] _dependences = new []
        { false, false, false, false, false, false, true, true, true };

        protected override bool[] Dependences { get { return _dependences; } }

        private static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[3]
        };

        private static string[][] _parameterIdentifier = new string[][]
        {
            new string[] { "lambda", "fwhmLambda", "eta" }
        };

        /// <summary>
        /// Lambda and fwhmLambda have a lower bound of 0, and eta has a lower bound of 0 with its
        /// flag set.
        /// </summary>
        private static (int, object, bool)[][] _parameterMin = new (int, object, bool)[][]
        {
            new (int, object, bool)[] { (0, 0, false), (1, 0, false), (2, 0, true) }
        };

        /// <summary>
        /// Eta has an upper bound of 1, so it stays within the Lorentzian–Gaussian mixing range.
        /// </summary>
        private static (int, object, bool)[][] _parameterMax = new (int, object, bool)[][]
        {
            new (int, object, bool)[] { (2, 1, true) }
        };

        protected override PropertyType[][] ParametersType { get { return _parametersType; } }

        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }

        protected override (int, object, bool)[][] ParameterMin { get { return _parameterMin; } }

        protected override (int, object, bool)[][] ParameterMax { get { return _parameterMax; } }

        public VoigtWavelength(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // An existing HPartial is reused and zeroed instead of being replaced.
            if (info.HPartial == null) { info.HPartial = new double[2]; }
            else { info.HPartial[0] = 0.0; info.HPartial[1] = 0.0; }
            // When the values can be computed in advance, the cached dParameters are used;
            // otherwise each parameter node is evaluated for this reflection.
            if(CanCalculateBefore)
            {
                // xPeak is taken as 2θ in degrees. For example, λ = 1.5406, Δλ = 0.0004 and 2θ =
                // 40 give 2·0.00025964·tan 20° = 0.000189 rad, or about 0.01083°.
                info.H = MathMethods.Degrees(2.0 * (dParameters![1] / dParameters![0]) * System.Math.Tan(MathMethods.Radians(info.xPeak / 2.0)));
                info.eta = dParameters![2];
            }
            else
            {
                var Lambda = pools.EvaluateNode(Parameters![0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                var width = pools.EvaluateNode(Parameters![1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                var eta = pools.EvaluateNode(Parameters![2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                info.H = MathMethods.Degrees(2.0 * (width / Lambda) * System.Math.Tan(MathMethods.Radians(info.xPeak / 2.0)));
                info.eta = eta;
            }
            VoigtianMethods.CalculeVoigtInfo(info);
        }
    }
}
