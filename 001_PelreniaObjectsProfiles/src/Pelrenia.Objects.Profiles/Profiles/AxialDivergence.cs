/*
 * Reduces the inherited axial-divergence profile to one positive parameter. The static tables
 * replace the base class's parameter types, identifiers and lower bounds. CalculeH resolves that
 * one value, precomputed or evaluated per reflection, and hands it to the inherited shape
 * calculation.
 */
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    #region Profiles
    /// <summary>
    /// Simple axial-divergence profile: the shape of <see cref="AxialDivergenceFull"/> with one
    /// length lAxial for the source, the sample and the receiving slit, and no Soller slits.
    /// </summary>
    public class AxialDivergence : AxialDivergenceFull
    {
        private static PropertyType[][] _parametersType = {
            new PropertyType[]
            {
                PropertyType.realPositive
            }
        };
        private static string[][] _parameterIdentifier = {
            new string[] { "lAxial" }
        };
        /// <summary>
        /// The tuple (0, 0d, false) puts an exclusive lower bound of 0 on parameter 0, so lAxial
        /// must be strictly positive.
        /// </summary>
        private static (int iMin, object oMin, bool include)[][] _parameterMin = {
            new (int, object, bool)[]
            {
                (0, 0d, false)
            }
        };
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        public AxialDivergence(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (!double.IsNaN(info.H))
                info.H = double.NaN;

            // When CanCalculateBefore is true, the value already stored in dParameters is used.
            // Otherwise the parameter's expression is evaluated for this reflection through
            // pools.EvaluateNode.
            double lAxial = CanCalculateBefore
                ? dParameters[0]
                : pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);

            CalculeAxShape(info, lAxial, lAxial, lAxial, 0, 0);
        }
    }
    #endregion
}
